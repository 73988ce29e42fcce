/*
 * Checks signed update manifests and the package URLs they list before the desktop app installs or
 * starts anything, and looks up a product and mode to a checked package. ValidateForDesktop checks
 * the whole public manifest: header, runtime endpoints, products, modes and release artifacts. The
 * ResolveRequired overloads look up one product or mode and run the per-package checks again at
 * call time. Every artifact check funnels into shared helpers: HTTPS parsing, a host and
 * path-prefix origin check, a content-addressed path check that ties URL segments to release,
 * component, version and SHA-256 prefix, and a size, hash and signature-metadata check.
 * Private-beta products and the separate admin manifest use the private API host and their own
 * path layouts. The class keeps no mutable state, but ValidateForDesktop replaces null product and
 * mode lists with empty ones, which the lookups rely on.
 */
using RalsaVex.Desktop.Models;
using RalsaVex.UpdateContract;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Binds every owned start/update call to the signed, verified manifest.
/// </summary>
public static class ManifestPackageResolver
{
    /// <summary>
    /// Host that every public artifact and signature URL must use, compared case-insensitively by
    /// EnsureOrigin.
    /// </summary>
    private const string PublicUpdateHost = UpdateEndpoints.CanonicalHost;
    /// <summary>
    /// Resolved once, when the type is initialized, from the configured API base URL. If that base
    /// URL is not absolute, the Uri constructor throws and the first use of this class fails.
    /// </summary>
    private static readonly string PrivateApiHost = new Uri(UrlConfig.ApiBaseUrl).Host;
    /// <summary>
    /// Path prefix for private-beta product packages. EnsurePrivateContentAddressedPath repeats the
    /// same four segments one by one.
    /// </summary>
    private const string PrivatePackagePrefix = "/api/v2/desktop/private-packages/";
    /// <summary>
    /// Path prefix for admin artifacts. ValidatePrivateAdminArtifact repeats these segments in its
    /// eight-segment layout check.
    /// </summary>
    private const string PrivateAdminPackagePrefix = "/api/v2/desktop/private-admin-packages/";
    /// <summary>
    /// The exact, case-sensitive set of keys an admin manifest must carry, no more and no fewer.
    /// Only the "dll" entry is exempt from the public-version match and gets the .dll extension
    /// rule. Every other entry must end in .ex5.
    /// </summary>
    private static readonly HashSet<string> RequiredAdminArtifactIds = new(
        new[]
        {
            "scalperology-ai",
            "breakopedia-ai",
            "trendopedia-ai",
            "nightowl-ai",
            "goldstrike-ai",
            "smartmoney-ai",
            "sessionsniper-ai",
            "propmaster-ai",
            "newsflow-ai",
            "easy-fortress",
            "easy-orderflow",
            "dll"
        },
        StringComparer.Ordinal);

    /// <summary>
    /// Throws on the first broken rule and otherwise returns without a value. It mutates the
    /// manifest by giving it empty product and mode lists where they are null. Passing now replaces
    /// the system clock for the expiry check.
    /// </summary>
    public static void ValidateForDesktop(Manifest manifest, DateTimeOffset? now = null)
    {
        if (manifest is null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        // Both the schema version and the channel are exact matches. The channel comparison is
        // ordinal, so "Stable" is rejected.
        if (manifest.SchemaVersion != 2)
        {
            throw new InvalidDataException("Update manifest schemaVersion must be 2.");
        }

        if (!string.Equals(manifest.Channel, "stable", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Update manifest channel must be stable.");
        }

        if (manifest.ReleaseSequence <= 0)
        {
            throw new InvalidDataException("Update manifest releaseSequence must be positive.");
        }

        if (string.IsNullOrWhiteSpace(manifest.ReleaseId))
        {
            throw new InvalidDataException("Update manifest releaseId is missing.");
        }

        // Expiry is strict. An ExpiresUtc equal to the current instant already fails, and so does
        // any string DateTimeOffset.TryParse cannot read.
        if (!DateTimeOffset.TryParse(manifest.ExpiresUtc, out var expiresUtc) ||
            expiresUtc <= (now ?? DateTimeOffset.UtcNow))
        {
            throw new InvalidDataException("Update manifest is expired or has an invalid expiresUtc.");
        }

        // The check runs only when a minimum is set. An unparsable minimum is rejected outright.
        // Otherwise a negative result from CompareNormalized, with the running app version as the
        // first argument, blocks the release; for example the app at 2.4.9 against a minimum of
        // 2.5.0.
        if (!string.IsNullOrWhiteSpace(manifest.MinDesktopVersion) &&
            (!VersionHelper.TryParse(manifest.MinDesktopVersion, out _) ||
             VersionHelper.CompareNormalized(VersionInfo.GetAppVersionString(), manifest.MinDesktopVersion) < 0))
        {
            throw new InvalidDataException(
                "Desktop " + manifest.MinDesktopVersion + " or newer is required by this release.");
        }

        // The control and AI endpoints are pinned to fixed host names and ports. Any deviation,
        // including a null Endpoints block, rejects the whole manifest.
        if (manifest.Endpoints is null ||
            !string.Equals(manifest.Endpoints.Control.Host, "control.vendor.example", StringComparison.Ordinal) ||
            manifest.Endpoints.Control.Port != 5560 ||
            !string.Equals(manifest.Endpoints.Ai.Host, "ai.vendor.example", StringComparison.Ordinal) ||
            manifest.Endpoints.Ai.Port != 5555)
        {
            throw new InvalidDataException("Runtime endpoint contract is invalid.");
        }

        // Replacing a null list here lets ResolveRequired and GetLatestModeVersion walk Products
        // and Modes without null checks once this method has run.
        manifest.Products ??= new List<Product>();
        // IDs are unique without regard to case. That is why the case-insensitive SingleOrDefault
        // lookups in ResolveRequired can never hit two matches and throw.
        var productIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var product in manifest.Products)
        {
            if (string.IsNullOrWhiteSpace(product.Id) || !productIds.Add(product.Id))
            {
                throw new InvalidDataException("Manifest product IDs must be non-empty and unique.");
            }
            // This public manifest accepts only blank or "public" scopes. A private_beta product
            // passes ValidateProductAuthorizationMetadata but is rejected here first.
            if (!string.IsNullOrWhiteSpace(product.Scope) &&
                !string.Equals(product.Scope, "public", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Public manifest product '{product.Id}' has a non-public scope.");
            }

            // The shared product checks run before the modes, so a bad product ID, embedded demo
            // keys or an unsafe license or expert path stop validation before any package URL is
            // parsed.
            ValidateProductAuthorizationMetadata(product);
            ValidateProductImage(product, manifest.ReleaseId);

            // Mode IDs only have to be unique within their own product. Two products may both
            // offer a "real" mode.
            product.Modes ??= new List<ProductMode>();
            var modeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mode in product.Modes)
            {
                if (string.IsNullOrWhiteSpace(mode.Id) || !modeIds.Add(mode.Id))
                {
                    throw new InvalidDataException($"Product '{product.Id}' mode IDs must be non-empty and unique.");
                }

                // The manifest's release ID is passed down, so each public package URL must sit
                // under this exact release in its path.
                ValidatePackage(product, mode, manifest.ReleaseId);
            }
        }

        // The SET index is required, while the AI-model index below is optional. Both are pinned
        // to the release ID and to their own component segment.
        if (manifest.Indexes?.Sets is null)
        {
            throw new InvalidDataException("The signed SET index descriptor is required.");
        }

        ValidatePublicReleaseArtifact(
            manifest.Indexes.Sets,
            manifest.Indexes.Sets.Version,
            "SET index",
            manifest.ReleaseId,
            "sets-index");
        if (manifest.Indexes.AiModels is not null)
        {
            ValidatePublicReleaseArtifact(
                manifest.Indexes.AiModels,
                manifest.Indexes.AiModels.Version,
                "AI-model index",
                manifest.ReleaseId,
                "ai-models-index");
        }

        // The Golden MT5 artifact is required and is checked through the field-by-field overload,
        // using its Version as the version path segment.
        if (manifest.GoldenMt5 is null)
        {
            throw new InvalidDataException("The signed Golden MT5 artifact is required.");
        }

        ValidatePublicReleaseArtifact(
            manifest.GoldenMt5.Url,
            manifest.GoldenMt5.SizeBytes,
            manifest.GoldenMt5.Sha256,
            manifest.GoldenMt5.Signature,
            manifest.GoldenMt5.Version,
            "Golden MT5",
            manifest.ReleaseId,
            "golden-mt5");

        // The AI model is optional. When present, its Name fills the version path segment, so the
        // URL's fourth segment must equal the model name.
        if (manifest.AiModel is not null)
        {
            ValidatePublicReleaseArtifact(
                manifest.AiModel.PackageUrl,
                manifest.AiModel.SizeBytes,
                manifest.AiModel.Sha256,
                manifest.AiModel.Signature,
                manifest.AiModel.Name,
                "AI model",
                manifest.ReleaseId,
                "ai-model");
        }

        // A null or empty AdminBots map passes. Any entries at all reject the public manifest,
        // because admin artifacts are only accepted through ValidatePrivateAdminManifest.
        if (manifest.AdminBots is { Count: > 0 })
        {
            throw new InvalidDataException("Privileged admin artifacts are forbidden in the public manifest.");
        }
    }

    /// <summary>
    /// Looks up the product case-insensitively and the mode after legacy normalization. It then
    /// validates that one package again against the manifest's release ID before returning both as
    /// a ResolvedPackage.
    /// </summary>
    public static ResolvedPackage ResolveRequired(Manifest manifest, string productId, string modeId)
    {
        if (manifest is null)
        {
            throw new ArgumentNullException(nameof(manifest));
        }

        if (string.IsNullOrWhiteSpace(productId))
        {
            throw new ArgumentException("productId is required.", nameof(productId));
        }

        if (string.IsNullOrWhiteSpace(modeId))
        {
            throw new ArgumentException("modeId is required.", nameof(modeId));
        }

        // Legacy IDs are mapped before the lookup, so a caller passing "live-ib" finds the
        // manifest's "real" mode.
        var normalizedModeId = NormalizeLegacyModeId(modeId);

        // Reads manifest.Products directly, so the manifest must already have been through
        // ValidateForDesktop, which guarantees a non-null list with unique IDs.
        var product = manifest.Products.SingleOrDefault(
            p => string.Equals(p.Id, productId, StringComparison.OrdinalIgnoreCase));
        if (product is null)
        {
            throw new InvalidDataException($"Product '{productId}' is not present in the verified manifest.");
        }

        var mode = product.Modes.SingleOrDefault(
                       m => string.Equals(m.Id, normalizedModeId, StringComparison.OrdinalIgnoreCase))
                   ?? throw new InvalidDataException(
                       $"Mode '{normalizedModeId}' is not present for product '{productId}' in the verified manifest.");

        // The product and package checks run again here, so a manifest object changed after
        // ValidateForDesktop is still caught at resolve time.
        ValidateProductAuthorizationMetadata(product);
        ValidatePackage(product, mode, manifest.ReleaseId);
        return new ResolvedPackage(product, mode);
    }

    /// <summary>
    /// Null-checks only the bot here; the overload it calls checks the manifest and the bot's
    /// product and mode IDs.
    /// </summary>
    public static ResolvedPackage ResolveRequired(Manifest manifest, BotConfig bot)
    {
        if (bot is null)
        {
            throw new ArgumentNullException(nameof(bot));
        }

        return ResolveRequired(manifest, bot.ProductId, bot.ModeId);
    }

    /// <summary>
    /// Resolve an exact mode inside an already signed and hash-validated manifest.
    /// </summary>
    public static ProductMode ResolveRequired(Product product, string modeId)
    {
        // No release ID is passed to ValidatePackage below, so the release path segment is only
        // checked as a safe token, not against a specific release.
        if (product is null)
        {
            throw new ArgumentNullException(nameof(product));
        }

        if (string.IsNullOrWhiteSpace(modeId))
        {
            throw new ArgumentException("modeId is required.", nameof(modeId));
        }

        var normalizedModeId = NormalizeLegacyModeId(modeId);
        var mode = product.Modes.SingleOrDefault(
                       candidate => string.Equals(
                           candidate.Id,
                           normalizedModeId,
                           StringComparison.OrdinalIgnoreCase))
                   ?? throw new InvalidDataException(
                       $"Mode '{normalizedModeId}' is not present for product '{product.Id}' in the verified manifest.");

        ValidateProductAuthorizationMetadata(product);
        ValidatePackage(product, mode);
        return mode;
    }

    /// <summary>Map desktop legacy IDs only at the manifest boundary; callers keep historical display IDs.</summary>
    public static string NormalizeLegacyModeId(string? modeId)
    {
        // Trims and lowercases the ID before matching. Null, empty or whitespace-only input,
        // "full" and "live-ib" become "real", and "demo-ib" becomes "demo". Every other value
        // comes back trimmed and lowercased; for example " Live-IB " gives "real" and "Paper"
        // gives "paper".
        return modeId?.Trim().ToLowerInvariant() switch
        {
            null or "" or "full" or "live-ib" => "real",
            "demo-ib" => "demo",
            var normalized => normalized
        };
    }

    /// <summary>
    /// Scans all modes, skips those with a blank version and keeps the highest according to
    /// VersionHelper.Compare. It returns null when no mode has a version or the list is null.
    /// </summary>
    public static string? GetLatestModeVersion(Product product)
    {
        if (product is null)
        {
            throw new ArgumentNullException(nameof(product));
        }

        string? latest = null;
        foreach (var mode in product.Modes ?? [])
        {
            if (string.IsNullOrWhiteSpace(mode.Version))
            {
                continue;
            }

            // The comparison is strict, so when two modes compare equal the first one in list
            // order is kept.
            if (latest is null || VersionHelper.Compare(mode.Version, latest) > 0)
            {
                latest = mode.Version;
            }
        }

        return latest;
    }

    /// <summary>
    /// Checks shared by the public and private paths: ID format, no embedded demo keys, and safe
    /// license and expert paths where given. For non-public products it also checks the scope and
    /// license binding.
    /// </summary>
    private static void ValidateProductAuthorizationMetadata(Product product)
    {
        ValidateIdentifier(product.Id, "product");
        RejectEmbeddedDemoSecrets(product);
        // Empty license and expert values are allowed here; only ValidatePrivateProduct makes them
        // mandatory.
        if (!string.IsNullOrEmpty(product.LicenseFileName) && !ManifestPathPolicy.IsSafeLicenseFileName(product.LicenseFileName))
        {
            throw new InvalidDataException($"Product '{product.Id}' contains an unsafe license filename.");
        }
        if (!string.IsNullOrEmpty(product.ExpertPath) && !ManifestPathPolicy.IsSafeExpertPath(product.ExpertPath))
        {
            throw new InvalidDataException($"Product '{product.Id}' contains an unsafe expert path.");
        }
        // Blank or "public" scope ends the checks. Only "private_beta" is accepted as any other
        // scope, in any letter case.
        if (string.IsNullOrWhiteSpace(product.Scope) ||
            string.Equals(product.Scope, "public", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!string.Equals(product.Scope, "private_beta", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Product '{product.Id}' has an unsupported scope.");
        }

        // The pattern "is not > 0" also matches null, so a missing licenseProductId is rejected
        // just like zero or a negative value.
        if (product.LicenseProductId is not > 0)
        {
            throw new InvalidDataException(
                $"Private product '{product.Id}' requires a positive licenseProductId.");
        }
    }

    /// <summary>
    /// Validates a private-beta product from outside the public manifest. Scope, install metadata,
    /// bot version and at least one mode are required, and each mode package is pinned to the given
    /// release on the private host.
    /// </summary>
    public static void ValidatePrivateProduct(Product product, string releaseId)
    {
        if (product is null)
        {
            throw new ArgumentNullException(nameof(product));
        }

        ValidateProductAuthorizationMetadata(product);
        if (!string.Equals(product.Scope, "private_beta", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Private product scope must be private_beta.");
        }

        // Unlike the shared checks, the private install path needs all four fields present. This
        // includes the license file name and expert path that may be empty for public products.
        if (string.IsNullOrWhiteSpace(product.Name) ||
            string.IsNullOrWhiteSpace(product.BotVersion) ||
            string.IsNullOrWhiteSpace(product.LicenseFileName) ||
            string.IsNullOrWhiteSpace(product.ExpertPath))
        {
            throw new InvalidDataException($"Private product '{product.Id}' is missing required install metadata.");
        }
        ValidateVersionToken(product.BotVersion, $"private product '{product.Id}'");

        if (product.Modes is not { Count: > 0 })
        {
            throw new InvalidDataException($"Private product '{product.Id}' has no install modes.");
        }

        var modeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mode in product.Modes)
        {
            // Mode names must be present here, and mode IDs must be unique without regard to case.
            if (string.IsNullOrWhiteSpace(mode.Name) || !modeIds.Add(mode.Id))
            {
                throw new InvalidDataException(
                    $"Private product '{product.Id}' modes must have unique IDs and names.");
            }

            ValidatePackage(product, mode, releaseId);
        }
    }

    /// <summary>
    /// Enforces the signed-cohort invariants of a private admin manifest against the public release.
    /// </summary>
    public static void ValidatePrivateAdminManifest(
        PrivateAdminManifest adminManifest,
        string expectedReleaseId,
        long expectedReleaseSequence,
        DateTimeOffset now,
        IReadOnlyDictionary<string, string> expectedPublicProductVersions)
    {
        if (adminManifest is null) throw new ArgumentNullException(nameof(adminManifest));
        if (expectedPublicProductVersions is null) throw new ArgumentNullException(nameof(expectedPublicProductVersions));
        // The admin header must equal the public release exactly in release ID and sequence.
        // GeneratedUtc may be at most five minutes ahead of now, and ExpiresUtc must be later than
        // both GeneratedUtc and now; for example, generated 10:03 against now 10:00 passes, while
        // 10:06 fails.
        if (adminManifest.SchemaVersion != 2 || !string.Equals(adminManifest.Channel, "stable", StringComparison.Ordinal) ||
            !string.Equals(adminManifest.Scope, "admin", StringComparison.Ordinal) ||
            !string.Equals(adminManifest.ReleaseId, expectedReleaseId, StringComparison.Ordinal) ||
            adminManifest.ReleaseSequence != expectedReleaseSequence ||
            !DateTimeOffset.TryParse(adminManifest.GeneratedUtc, out var generatedUtc) ||
            !DateTimeOffset.TryParse(adminManifest.ExpiresUtc, out var expiresUtc) ||
            generatedUtc > now.AddMinutes(5) || expiresUtc <= generatedUtc || expiresUtc <= now)
        {
            throw new InvalidDataException("Private admin manifest header is invalid, stale, or outside the public release cohort.");
        }
        // The header signature must name a key and use the same algorithm and encoding strings
        // that the per-artifact checks demand.
        if (adminManifest.Signature is null || string.IsNullOrWhiteSpace(adminManifest.Signature.KeyId) ||
            !string.Equals(adminManifest.Signature.Algorithm, "RSA-PSS-SHA256", StringComparison.Ordinal) ||
            !string.Equals(adminManifest.Signature.Encoding, "base64", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Private admin manifest signing metadata is invalid.");
        }
        // The count check plus SetEquals demands exactly the listed IDs. A missing, extra or
        // differently cased key rejects the whole manifest.
        if (adminManifest.AdminBots is null || adminManifest.AdminBots.Count != RequiredAdminArtifactIds.Count ||
            !RequiredAdminArtifactIds.SetEquals(adminManifest.AdminBots.Keys))
        {
            throw new InvalidDataException("Private admin manifest must contain the exact reviewed artifact inventory.");
        }

        foreach (var (adminId, artifact) in adminManifest.AdminBots)
        {
            // This call rejects a null Signature first, which is why the following line can
            // dereference artifact.Signature with the null-forgiving operator.
            ValidatePrivateAdminArtifact(artifact, expectedReleaseId, adminId);
            // Every artifact must be signed with the same key ID as the admin manifest itself.
            if (!string.Equals(artifact.Signature!.KeyId, adminManifest.Signature.KeyId, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Admin artifact '{adminId}' signing key does not match its manifest key.");
            }
            // Except for "dll", each admin artifact's version must equal the caller-supplied
            // public version for the same ID, compared ordinally. A missing or blank expected
            // version is also rejected.
            if (!string.Equals(adminId, "dll", StringComparison.Ordinal) &&
                (!expectedPublicProductVersions.TryGetValue(adminId, out var expectedVersion) ||
                 string.IsNullOrWhiteSpace(expectedVersion) ||
                 !string.Equals(artifact.Version, expectedVersion, StringComparison.Ordinal)))
            {
                throw new InvalidDataException($"Admin artifact '{adminId}' version is outside the signed public cohort.");
            }
        }
    }

    /// <summary>
    /// Checks one admin artifact: an allowed ID, its version, integrity metadata, and a .sig URL on
    /// the private host under the admin prefix. Its eight-segment path must match the release, the
    /// ID, a hash prefix and a file with the expected extension.
    /// </summary>
    public static void ValidatePrivateAdminArtifact(
        AdminBotInfo artifact,
        string expectedReleaseId,
        string adminId)
    {
        if (artifact is null) throw new ArgumentNullException(nameof(artifact));
        ValidateIdentifier(expectedReleaseId, "release");
        ValidateIdentifier(adminId, "admin artifact");
        if (!RequiredAdminArtifactIds.Contains(adminId))
        {
            throw new InvalidDataException("The private admin artifact ID is not allowed.");
        }
        ValidateVersionToken(artifact.Version, $"admin artifact '{adminId}'");
        if (artifact.Signature is null)
        {
            throw new InvalidDataException($"Admin artifact '{adminId}' has no signature metadata.");
        }
        ValidateIntegrityAndSignatureMetadata(
            artifact.SizeBytes,
            artifact.Sha256,
            artifact.Signature.KeyId,
            artifact.Signature.Algorithm,
            artifact.Signature.Encoding,
            $"admin artifact '{adminId}'");

        // ParseHttps rejects query, fragment and user info, so appending ".sig" to the package URI
        // yields a plain path suffix that the signature URI must equal exactly.
        var packageUri = ParseHttps(artifact.Url, $"admin artifact '{adminId}'");
        var signatureUri = ParseHttps(artifact.Signature.Url, $"admin artifact '{adminId}' signature");
        if (!string.Equals(signatureUri.AbsoluteUri, packageUri.AbsoluteUri + ".sig", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Admin artifact '{adminId}' signature must be its exact .sig sidecar.");
        }
        EnsureOrigin(packageUri, PrivateApiHost, PrivateAdminPackagePrefix, $"admin artifact '{adminId}'");
        EnsureOrigin(signatureUri, PrivateApiHost, PrivateAdminPackagePrefix, $"admin artifact '{adminId}' signature");
        // The expected layout is api/v2/desktop/private-admin-packages/{release}/{adminId}/{16-hex
        // prefix}/{file}. Split drops empty entries, and EnsureOrigin has already rejected "//" in
        // the path.
        var parts = packageUri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The extension check ignores case, so "X.EX5" passes for a non-dll ID.
        var expectedExtension = string.Equals(adminId, "dll", StringComparison.Ordinal) ? ".dll" : ".ex5";
        if (parts.Length != 8 || !string.Equals(parts[0], "api", StringComparison.Ordinal) ||
            !string.Equals(parts[1], "v2", StringComparison.Ordinal) ||
            !string.Equals(parts[2], "desktop", StringComparison.Ordinal) ||
            !string.Equals(parts[3], "private-admin-packages", StringComparison.Ordinal) ||
            !string.Equals(parts[4], expectedReleaseId, StringComparison.Ordinal) ||
            !string.Equals(parts[5], adminId, StringComparison.Ordinal) ||
            !IsMatchingShaPrefix(parts[6], artifact.Sha256) || !IsSafeFileName(parts[7]) ||
            !parts[7].EndsWith(expectedExtension, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Admin artifact '{adminId}' does not use the private content-addressed path contract.");
        }
    }

    /// <summary>
    /// Demo credentials are per-install entitlements. A static copy embedded in a signed manifest would
    /// become a shared secret, so any embedded demo credentials are rejected.
    /// </summary>
    private static void RejectEmbeddedDemoSecrets(Product product)
    {
        // Either a non-blank access ID or a non-blank access key is enough to reject the product.
        // A DemoKeys object with both blank passes.
        if (product.DemoKeys is not null
            && (!string.IsNullOrWhiteSpace(product.DemoKeys.AccessId)
                || !string.IsNullOrWhiteSpace(product.DemoKeys.AccessKey)))
        {
            throw new InvalidDataException($"Product '{product.Id}' embeds demo credentials in update metadata.");
        }
    }

    /// <summary>Product images are optional display metadata but, when advertised, must be a signed public release artifact.</summary>
    private static void ValidateProductImage(Product product, string releaseId)
    {
        // No image URL means no image artifact may be present either. Both blank together is the
        // valid "no image" case.
        if (string.IsNullOrWhiteSpace(product.ImageUrl))
        {
            if (product.ImageArtifact is not null)
            {
                throw new InvalidDataException($"Product '{product.Id}' has an image artifact without an image URL.");
            }
            return;
        }

        // The artifact URL must be the very same string as ImageUrl, and the artifact may be at
        // most 16 MiB (16 × 1024 × 1024 = 16,777,216 bytes).
        if (product.ImageArtifact is null ||
            !string.Equals(product.ImageUrl, product.ImageArtifact.Url, StringComparison.Ordinal) ||
            product.ImageArtifact.SizeBytes > 16L * 1024 * 1024)
        {
            throw new InvalidDataException($"Product '{product.Id}' image is not bound to a bounded signed artifact.");
        }

        // The Uri constructor here runs before any HTTPS parsing. A non-absolute ImageUrl
        // therefore throws UriFormatException instead of InvalidDataException.
        var extension = Path.GetExtension(new Uri(product.ImageUrl!, UriKind.Absolute).AbsolutePath).ToLowerInvariant();
        if (extension is not (".png" or ".jpg" or ".jpeg" or ".webp"))
        {
            throw new InvalidDataException($"Product '{product.Id}' image type is not allowed.");
        }
        // The image is then checked like any release artifact, under the component
        // "product-{id}-cover" and the current release ID.
        ValidatePublicReleaseArtifact(product.ImageArtifact, product.ImageArtifact.Version,
            $"product '{product.Id}' image", releaseId, "product-" + product.Id + "-cover");
    }

    /// <summary>
    /// Accepts 1 to 128 ASCII letters, digits, '-', '.' or '_'. Anything else, including
    /// whitespace, throws.
    /// </summary>
    private static void ValidateIdentifier(string? value, string description)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 ||
            !value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'))
        {
            throw new InvalidDataException($"{description} ID is invalid.");
        }
    }

    /// <summary>
    /// The scope picks the host and path layout: blank or "public" means the public releases host,
    /// anything else means the private API host. Integrity and signature metadata are checked last
    /// in both cases.
    /// </summary>
    public static void ValidatePackage(Product product, ProductMode mode, string? expectedReleaseId = null)
    {
        if (product is null)
        {
            throw new ArgumentNullException(nameof(product));
        }

        if (mode is null)
        {
            throw new ArgumentNullException(nameof(mode));
        }

        var isPublic = string.IsNullOrWhiteSpace(product.Scope) ||
                       string.Equals(product.Scope, "public", StringComparison.OrdinalIgnoreCase);
        // The mode ID goes through the same identifier rules as product IDs, so it can safely
        // appear as a URL path segment in the private layout check.
        ValidateIdentifier(mode.Id, $"{product.Id} mode");

        if (mode.Artifact is null)
        {
            throw new InvalidDataException($"{product.Id}/{mode.Id}: artifact is required.");
        }
        ValidateVersionToken(mode.Version, $"{product.Id}/{mode.Id} artifact");

        var packageUri = ParseHttps(mode.PackageUrl, $"{product.Id}/{mode.Id} package");
        var signatureUri = ParseHttps(mode.SignatureUrl, $"{product.Id}/{mode.Id} package signature");

        // The signature must be the package URL plus ".sig". For example, a package ending in
        // /pkg.zip needs a signature ending in /pkg.zip.sig on the same host.
        if (!string.Equals(signatureUri.AbsoluteUri, packageUri.AbsoluteUri + ".sig", StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"{product.Id}/{mode.Id}: signature URL must be the exact .sig sidecar.");
        }

        if (isPublic)
        {
            EnsureOrigin(packageUri, PublicUpdateHost, "/releases/", $"public package");
            EnsureOrigin(signatureUri, PublicUpdateHost, "/releases/", $"public package signature");
            // The component segment is built as "product-{productId}-{modeId}" and the version
            // segment must equal mode.Version. For product "alpha" and mode "real" the path reads
            // /releases/{release}/product-alpha-real/{version}/{hash prefix}/{file}.
            EnsurePublicContentAddressedPath(packageUri, mode.Sha256, $"{product.Id}/{mode.Id} package",
                expectedReleaseId, "product-" + product.Id + "-" + mode.Id, mode.Version);
        }
        else
        {
            EnsureOrigin(packageUri, PrivateApiHost, PrivatePackagePrefix, "private package");
            EnsureOrigin(signatureUri, PrivateApiHost, PrivatePackagePrefix, "private package signature");
            // Private URLs carry the product and mode IDs with the manifest's exact casing,
            // because those segments are compared ordinally even though the lookups ignore case.
            EnsurePrivateContentAddressedPath(packageUri, product.Id, mode.Id, mode.Sha256, expectedReleaseId);
        }
        ValidateIntegrityAndSignatureMetadata(
            mode.SizeBytes,
            mode.Sha256,
            mode.SignatureKeyId,
            mode.SignatureAlgorithm,
            mode.SignatureEncoding,
            $"{product.Id}/{mode.Id}");
    }

    private static void ValidatePublicArtifact(
        SignedArtifactInfo artifact,
        string exactPath,
        string description)
    {
        var packageUri = ParseHttps(artifact.Url, description);
        var signatureUri = ParseHttps(artifact.SignatureUrl, description + " signature");
        if (!string.Equals(signatureUri.AbsoluteUri, packageUri.AbsoluteUri + ".sig", StringComparison.Ordinal))
        {
            throw new InvalidDataException(description + ": signature URL must be the exact .sig sidecar.");
        }
        EnsureExactOrigin(packageUri, PublicUpdateHost, exactPath, description);
        EnsureExactOrigin(signatureUri, PublicUpdateHost, exactPath + ".sig", description + " signature");
        ValidateIntegrityAndSignatureMetadata(
            artifact.SizeBytes,
            artifact.Sha256,
            artifact.SignatureKeyId,
            artifact.SignatureAlgorithm,
            artifact.SignatureEncoding,
            description);
    }

    /// <summary>
    /// The field-by-field core used by every public release artifact. It requires a version and
    /// signature block, then checks HTTPS, the .sig sidecar, the public host and /releases/ prefix,
    /// the six-segment content path, and finally the size, hash and signature metadata.
    /// </summary>
    private static void ValidatePublicReleaseArtifact(
        string url,
        long sizeBytes,
        string sha256,
        ArtifactSignatureInfo? signature,
        string? version,
        string description,
        string? expectedReleaseId = null,
        string? expectedComponent = null)
    {
        // The version is required even when it becomes the path segment, so a blank version fails
        // here with a clear message before any URL parsing.
        if (string.IsNullOrWhiteSpace(version))
        {
            throw new InvalidDataException(description + ": version is required.");
        }
        if (signature is null)
        {
            throw new InvalidDataException(description + ": signature is required.");
        }
        var packageUri = ParseHttps(url, description);
        var signatureUri = ParseHttps(signature.Url, description + " signature");
        if (!string.Equals(signatureUri.AbsoluteUri, packageUri.AbsoluteUri + ".sig", StringComparison.Ordinal))
        {
            throw new InvalidDataException(description + ": signature URL must be the exact .sig sidecar.");
        }
        EnsureOrigin(packageUri, PublicUpdateHost, "/releases/", description);
        EnsureOrigin(signatureUri, PublicUpdateHost, "/releases/", description + " signature");
        // When expectedReleaseId or expectedComponent is null, that segment is only checked as a
        // safe token.
        EnsurePublicContentAddressedPath(packageUri, sha256, description, expectedReleaseId, expectedComponent, version);
        ValidateIntegrityAndSignatureMetadata(
            sizeBytes,
            sha256,
            signature.KeyId,
            signature.Algorithm,
            signature.Encoding,
            description);
    }

    /// <summary>
    /// Entry point for SignedArtifactInfo objects. It rejects a null artifact and forwards its
    /// fields to the core overload, with the version passed separately.
    /// </summary>
    public static void ValidatePublicReleaseArtifact(
        SignedArtifactInfo? artifact,
        string? version,
        string description,
        string? expectedReleaseId = null,
        string? expectedComponent = null)
    {
        if (artifact is null)
        {
            throw new ArgumentNullException(nameof(artifact));
        }

        ValidatePublicReleaseArtifact(
            artifact.Url,
            artifact.SizeBytes,
            artifact.Sha256,
            artifact.Signature,
            version,
            description,
            expectedReleaseId,
            expectedComponent);
    }

    private static void ValidateIntegrityAndSignatureMetadata(
        long sizeBytes,
        string? sha256,
        string? keyId,
        string? algorithm,
        string? encoding,
        string description)
    {
        // Accepts from 1 byte up to 64 GiB (64 × 1024³ = 68,719,476,736 bytes). Zero, negative or
        // larger sizes are rejected.
        if (sizeBytes <= 0 || sizeBytes > 64L * 1024 * 1024 * 1024)
        {
            throw new InvalidDataException($"{description}: sizeBytes must be positive.");
        }
        // Uri.IsHexDigit accepts upper-case letters as well, so the extra comparison with the
        // lowercased copy is what rejects a hash such as one containing "AB".
        if (sha256 is null || sha256.Length != 64 ||
            !sha256.All(Uri.IsHexDigit) || !string.Equals(sha256, sha256.ToLowerInvariant(), StringComparison.Ordinal))
        {
            throw new InvalidDataException($"{description}: sha256 must contain 64 lowercase hexadecimal characters.");
        }
        // Key IDs follow the identifier rules: 1 to 128 ASCII letters, digits, '-', '.' or '_'.
        if (string.IsNullOrWhiteSpace(keyId) || keyId.Length > 128 ||
            !keyId.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'))
        {
            throw new InvalidDataException($"{description}: signatureKeyId is required.");
        }
        if (!string.Equals(algorithm, "RSA-PSS-SHA256", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"{description}: signatureAlgorithm must be RSA-PSS-SHA256.");
        }
        if (!string.Equals(encoding, "base64", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"{description}: signatureEncoding must be base64.");
        }
    }

    /// <summary>
    /// The path must split into exactly six segments:
    /// releases/{release}/{component}/{version}/{16-hex prefix}/{file}. Each optional expectation
    /// that is given must match its segment ordinally.
    /// </summary>
    private static void EnsurePublicContentAddressedPath(
        Uri uri,
        string sha256,
        string description,
        string? expectedReleaseId = null,
        string? expectedComponent = null,
        string? expectedVersion = null)
    {
        // The "." and ".." segments would pass the token character rules, but EnsureOrigin runs
        // first and its HasSafePath call rejects them.
        var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 6 || !string.Equals(parts[0], "releases", StringComparison.Ordinal) ||
            !IsSafePathToken(parts[1]) || !IsSafePathToken(parts[2]) || !IsSafePathToken(parts[3]) ||
            expectedReleaseId is not null && !string.Equals(parts[1], expectedReleaseId, StringComparison.Ordinal) ||
            expectedComponent is not null && !string.Equals(parts[2], expectedComponent, StringComparison.Ordinal) ||
            expectedVersion is not null && !string.Equals(parts[3], expectedVersion, StringComparison.Ordinal) ||
            !IsMatchingShaPrefix(parts[4], sha256) || !IsSafeFileName(parts[5]))
        {
            throw new InvalidDataException(
                $"{description} does not use the immutable release path contract.");
        }
    }

    /// <summary>
    /// Private packages use nine segments:
    /// api/v2/desktop/private-packages/{release}/{product}/{mode}/{16-hex prefix}/{file}. The
    /// product and mode must match exactly.
    /// </summary>
    private static void EnsurePrivateContentAddressedPath(
        Uri uri,
        string productId,
        string modeId,
        string sha256,
        string? expectedReleaseId = null)
    {
        var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 9 || !string.Equals(parts[0], "api", StringComparison.Ordinal) ||
            !string.Equals(parts[1], "v2", StringComparison.Ordinal) ||
            !string.Equals(parts[2], "desktop", StringComparison.Ordinal) ||
            !string.Equals(parts[3], "private-packages", StringComparison.Ordinal) ||
            !IsSafePathToken(parts[4]) ||
            expectedReleaseId is not null && !string.Equals(parts[4], expectedReleaseId, StringComparison.Ordinal) ||
            !string.Equals(parts[5], productId, StringComparison.Ordinal) ||
            !string.Equals(parts[6], modeId, StringComparison.Ordinal) ||
            !IsMatchingShaPrefix(parts[7], sha256) || !IsSafeFileName(parts[8]))
        {
            throw new InvalidDataException(
                $"{productId}/{modeId} does not use the private package path contract.");
        }
    }

    /// <summary>Manifests intentionally publish full SHA-256 plus this 16-hex-character display prefix.</summary>
    private static bool IsMatchingShaPrefix(string value, string sha256)
    {
        // The segment must be 16 lowercase hex characters and the start of the full hash. If the
        // hash begins with 0123456789abcdef, that segment passes, while 0123456789ABCDEF does not.
        return value.Length == 16 &&
               value.All(character => char.IsAsciiHexDigit(character) && !char.IsAsciiLetterUpper(character)) &&
               sha256.StartsWith(value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Same character set as identifiers, limited to 1 to 128 characters; used for the release,
    /// component and version path segments.
    /// </summary>
    private static bool IsSafePathToken(string value)
    {
        var length = value.Length;
        return length is >= 1 and <= 128 &&
               value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    }

    /// <summary>
    /// Same character set with a longer limit of 255 characters, for the final file-name segment.
    /// </summary>
    private static bool IsSafeFileName(string value)
    {
        var length = value.Length;
        return length is >= 1 and <= 255 &&
               value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    }

    /// <summary>
    /// Versions are at most 64 characters of ASCII letters, digits, '-', '.' or '_'. A blank or
    /// null version throws.
    /// </summary>
    private static void ValidateVersionToken(string? value, string description)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64 ||
            !value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'))
        {
            throw new InvalidDataException($"{description} version is invalid.");
        }
    }

    private static Uri ParseHttps(string value, string description)
    {
        // Accepts only absolute https URLs with no user info, query or fragment. This keeps the
        // "+.sig" comparison and the path-segment checks working on the whole URL.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException($"{description} must be an absolute HTTPS URL.");
        }

        return uri;
    }

    private static void EnsureOrigin(
        Uri uri,
        string host,
        string pathPrefix,
        string description)
    {
        // The host match ignores case, and the port must be the scheme default, so an explicit
        // non-default port is refused. The path prefix is compared ordinally before the segment
        // safety check.
        if (!string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort ||
            !uri.AbsolutePath.StartsWith(pathPrefix, StringComparison.Ordinal) ||
            !HasSafePath(uri.AbsolutePath))
        {
            throw new InvalidDataException(description + " uses an untrusted origin or path.");
        }
    }

    private static void EnsureExactOrigin(Uri uri, string host, string path, string description)
    {
        if (!string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort || !string.Equals(uri.AbsolutePath, path, StringComparison.Ordinal) ||
            !string.IsNullOrEmpty(uri.Query))
        {
            throw new InvalidDataException(description + " uses an untrusted origin or path.");
        }
    }

    private static bool HasSafePath(string path)
    {
        // Rejects backslashes, empty segments ("//"), "." and ".." segments, and percent-encoded
        // slash or backslash in any letter case, so no segment can step outside the expected
        // prefix.
        return !path.Contains('\\') && !path.Contains("//", StringComparison.Ordinal) &&
               !path.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(segment =>
                   segment is "." or ".." ||
                   segment.Contains("%2f", StringComparison.OrdinalIgnoreCase) ||
                   segment.Contains("%5c", StringComparison.OrdinalIgnoreCase));
    }
}
