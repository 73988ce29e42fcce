/*
 * Names the two install layouts a product can have: Classic or Portable.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Windows;
using RalsaVex.Desktop.Models;
using RalsaVex.UpdateContract;

namespace RalsaVex.Desktop.Services;

public enum ProductInstallKind
{
    Classic,
    Portable
}
