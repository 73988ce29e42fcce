/*
 * Pairs a Product with a ProductMode in one record with value equality.
 */
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

public sealed record ResolvedPackage(Product Product, ProductMode Mode);
