/*
 * Authenticates and validates a signed update manifest, throwing UpdateSecurityException on the
 * first rule it breaks. Verify bounds the size and verifies the detached envelope over the exact
 * bytes before any parsing. It then deserializes strictly and runs Validate, which checks schema,
 * channel, rollback, timestamps, signing metadata, every artifact descriptor and its URL path,
 * product metadata, indexes and the runtime endpoints. ValidateArtifactTrust then sends each
 * artifact's key to the key store. Validate and ValidateArtifact are public and can run on their
 * own, without the envelope key binding or the key store checks.
 */
using System.Globalization;
using System.Text.Json;

namespace RalsaVex.UpdateContract;

/// <summary>
/// Defaults enforce expiry with five minutes of clock skew on the "stable" channel.
/// MinimumReleaseSequence 0 leaves only the rule that the sequence be positive.
/// </summary>
public sealed class ManifestValidationOptions
{
    public long MinimumReleaseSequence { get; init; }
    public bool EnforceExpiry { get; init; } = true;
    /// <summary>
    /// Skew widens both time bounds. Generation may lie this far in the future, and expiry this far
    /// in the past.
    /// </summary>
    public TimeSpan MaximumClockSkew { get; init; } = TimeSpan.FromMinutes(5);
    public string RequiredChannel { get; init; } = "stable";
}

public static class SignedManifestVerifier
{
    /// <summary>
    /// 4 MiB, that is 4,194,304 bytes. SignedManifestClient also passes it as the download cap, so
    /// the size check here and the download limit agree.
    /// </summary>
    public const int MaxManifestBytes = 4 * 1024 * 1024;

    public static VerifiedUpdateManifest Verify(
        ReadOnlySpan<byte> manifestBytes,
        ReadOnlySpan<byte> signatureEnvelopeBytes,
        TrustedKeyStore trustedKeys,
        TimeProvider? timeProvider = null,
        ManifestValidationOptions? options = null)
    {
        // Empty input is rejected here, before any signature work is done.
        if (manifestBytes.IsEmpty || manifestBytes.Length > MaxManifestBytes)
            throw new UpdateSecurityException("The update manifest has an invalid size.");

        // Do not parse the manifest until the exact manifest bytes and exact
        // detached envelope have authenticated.
        var verifiedEnvelope = DetachedSignatureVerifier.VerifyExactBytes(
            manifestBytes,
            signatureEnvelopeBytes,
            trustedKeys);

        UpdateManifest manifest;
        try
        {
            // A JSON literal null deserializes to null and is turned into an exception. Malformed
            // JSON is rewrapped so that callers see UpdateSecurityException for bad content.
            manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestBytes, JsonOptions.Strict)
                       ?? throw new UpdateSecurityException("The verified update manifest is empty.");
        }
        catch (JsonException ex)
        {
            throw new UpdateSecurityException("The verified update manifest is invalid JSON.", ex);
        }

        // The envelope's key ID is passed in so that the manifest's own signature block must name
        // the key that actually signed the envelope.
        Validate(
            manifest,
            timeProvider ?? TimeProvider.System,
            options ?? new ManifestValidationOptions(),
            verifiedEnvelope.KeyId);
        // This runs after Validate, so it sees only descriptors that already passed
        // ValidateArtifact. Each key ID and algorithm goes to the key store's EnsureTrustedKey.
        ValidateArtifactTrust(manifest, trustedKeys);
        // The result carries the exact authenticated bytes as arrays, together with the envelope's
        // SHA-256, next to the parsed manifest.
        return new VerifiedUpdateManifest(
            manifest,
            verifiedEnvelope.ExactBytes.ToArray(),
            verifiedEnvelope.ExactSignatureEnvelopeBytes.ToArray(),
            verifiedEnvelope.Sha256);
    }

    /// <summary>
    /// With verifiedEnvelopeKeyId null, as in a direct call, the check that binds the signature
    /// block to the envelope key is skipped. All the other rules still apply.
    /// </summary>
    public static void Validate(
        UpdateManifest manifest,
        TimeProvider timeProvider,
        ManifestValidationOptions options,
        string? verifiedEnvelopeKeyId = null)
    {
        // Only schema version 2 is accepted.
        if (manifest.SchemaVersion != 2)
            throw new UpdateSecurityException("The update manifest schema version is unsupported.");

        if (!string.Equals(manifest.Channel, options.RequiredChannel, StringComparison.Ordinal))
            throw new UpdateSecurityException("The update manifest channel is not allowed.");

        // The release ID is 1 to 128 ASCII letters, digits, '-', '.' or '_'. It cannot contain
        // '/', so it fits the single URL path segment it is later compared with.
        if (manifest.ReleaseId.Length is < 1 or > 128 ||
            !manifest.ReleaseId.All(value => char.IsAsciiLetterOrDigit(value) || value is '-' or '.' or '_'))
        {
            throw new UpdateSecurityException("The update release ID is invalid.");
        }

        // Example: with MinimumReleaseSequence 42, a manifest at 41 throws and one at 42 passes.
        // An equal sequence is not a rollback.
        if (manifest.ReleaseSequence <= 0 || manifest.ReleaseSequence < options.MinimumReleaseSequence)
            throw new UpdateSecurityException("The update manifest release sequence is a rollback.");

        // The clock is read once, so the generation and expiry checks use the same instant.
        var now = timeProvider.GetUtcNow();
        // A default (unset) timestamp is rejected. Example: with now at 12:00 and 5 minutes of
        // skew, GeneratedUtc up to 12:05 is accepted.
        if (manifest.GeneratedUtc == default ||
            manifest.GeneratedUtc > now + options.MaximumClockSkew)
        {
            throw new UpdateSecurityException("The update manifest generation time is invalid.");
        }

        // This ordering rule applies even when EnforceExpiry is false.
        if (manifest.ExpiresUtc <= manifest.GeneratedUtc)
            throw new UpdateSecurityException("The update manifest expiration time is invalid.");
        // Example: with now at 12:00 and 5 minutes of skew, ExpiresUtc 11:56 still passes and
        // 11:54 throws.
        if (options.EnforceExpiry && manifest.ExpiresUtc < now - options.MaximumClockSkew)
            throw new UpdateSecurityException("The update manifest has expired.");

        // Both minimums must be strict dotted numeric versions; see ValidateMinimumVersion.
        ValidateMinimumVersion(manifest.MinBootstrapperVersion, "minimum bootstrapper");
        ValidateMinimumVersion(manifest.MinDesktopVersion, "minimum desktop");

        // The && binds tighter than the ||s, so the key ID comparison applies only when an
        // envelope key ID was given. The format, algorithm and encoding checks always apply.
        if (manifest.Signature.KeyId.Length is < 1 or > 128 ||
            !manifest.Signature.KeyId.All(value => char.IsAsciiLetterOrDigit(value) || value is '-' or '.' or '_') ||
            !string.Equals(manifest.Signature.Algorithm, "RSA-PSS-SHA256", StringComparison.Ordinal) ||
            !string.Equals(manifest.Signature.Encoding, "base64", StringComparison.Ordinal) ||
            verifiedEnvelopeKeyId is not null &&
            !string.Equals(manifest.Signature.KeyId, verifiedEnvelopeKeyId, StringComparison.Ordinal))
        {
            throw new UpdateSecurityException("The update manifest signing metadata does not match its envelope.");
        }

        // All three top-level artifacts are required and must carry a version. Their URL paths
        // must name this release and the fixed component names "installer", "bootstrapper" and
        // "golden-mt5".
        if (manifest.Installer is null)
            throw new UpdateSecurityException("The update manifest has no installer artifact.");
        ValidateArtifact(manifest.Installer, UpdateResourceKind.Artifact, requireVersion: true);
        ValidateReleaseArtifactIdentity(manifest.Installer, manifest.ReleaseId, "installer");

        if (manifest.Bootstrapper is null)
            throw new UpdateSecurityException("The update manifest has no bootstrapper artifact.");
        ValidateArtifact(manifest.Bootstrapper, UpdateResourceKind.Artifact, requireVersion: true);
        ValidateReleaseArtifactIdentity(manifest.Bootstrapper, manifest.ReleaseId, "bootstrapper");

        if (manifest.GoldenMt5 is null)
            throw new UpdateSecurityException("The update manifest has no Golden MT5 artifact.");
        ValidateArtifact(manifest.GoldenMt5, UpdateResourceKind.Artifact, requireVersion: true);
        ValidateReleaseArtifactIdentity(manifest.GoldenMt5, manifest.ReleaseId, "golden-mt5");

        // At least one product is required, and each product needs at least one mode.
        if (manifest.Products.Count == 0)
            throw new UpdateSecurityException("The update manifest has no products.");

        // Duplicates are found without regard to case, so "Alpha" and "alpha" collide.
        var productIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var product in manifest.Products)
        {
            ValidateIdentifier(product.Id, "product");
            if (!productIds.Add(product.Id))
                throw new UpdateSecurityException($"Duplicate product ID '{product.Id}'.");
            if (string.IsNullOrWhiteSpace(product.Name) || product.Modes.Count == 0)
                throw new UpdateSecurityException($"Product '{product.Id}' is incomplete.");
            // A product version is optional, but when present it must meet the same character
            // rules as artifact versions.
            if (!string.IsNullOrWhiteSpace(product.Version))
                ValidateVersion(product.Version, $"product '{product.Id}'");
            ValidatePublicProductMetadata(product);
            // The image URL and the image artifact must appear together. The URL must equal the
            // artifact URL exactly, so the image shown is the signed one.
            if (string.IsNullOrWhiteSpace(product.ImageUrl))
            {
                if (product.ImageArtifact is not null)
                    throw new UpdateSecurityException(
                        $"Product '{product.Id}' has an image artifact without an image URL.");
            }
            else
            {
                if (product.ImageArtifact is null ||
                    !string.Equals(product.ImageUrl, product.ImageArtifact.Url, StringComparison.Ordinal))
                {
                    throw new UpdateSecurityException(
                        $"Product '{product.Id}' image URL is not bound to its signed artifact.");
                }

                // Images are capped at 16 MiB, far below the 64 GiB general artifact cap in
                // ValidateArtifact.
                if (product.ImageArtifact.SizeBytes > 16 * 1024 * 1024)
                {
                    throw new UpdateSecurityException(
                        $"Product '{product.Id}' image artifact is oversized.");
                }

                ValidateArtifact(product.ImageArtifact, UpdateResourceKind.Artifact, requireVersion: true);
                // The cover's path component is "product-{id}-cover", for example
                // "product-alpha-cover".
                ValidateReleaseArtifactIdentity(
                    product.ImageArtifact,
                    manifest.ReleaseId,
                    $"product-{product.Id}-cover");
            }

            // A new set per product means mode IDs need only be unique within their product, again
            // without regard to case.
            var modeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mode in product.Modes)
            {
                ValidateIdentifier(mode.Id, "product mode");
                if (!modeIds.Add(mode.Id))
                    throw new UpdateSecurityException(
                        $"Product '{product.Id}' has duplicate mode ID '{mode.Id}'.");
                if (string.IsNullOrWhiteSpace(mode.Name) || mode.Artifact is null)
                    throw new UpdateSecurityException($"Product '{product.Id}' mode '{mode.Id}' is incomplete.");
                ValidateArtifact(mode.Artifact, UpdateResourceKind.Artifact, requireVersion: true);
                // Example: product "alpha" with mode "live" must have "product-alpha-live" as its
                // path component.
                ValidateReleaseArtifactIdentity(
                    mode.Artifact,
                    manifest.ReleaseId,
                    $"product-{product.Id}-{mode.Id}");
            }
        }

        // "sets" is required and "aiModels" is optional. The loop below compares key names
        // ordinally, so any other key, including "Sets", rejects the manifest.
        if (!manifest.Indexes.TryGetValue("sets", out var setsIndex))
        {
            throw new UpdateSecurityException("The update manifest index set is incomplete or unexpected.");
        }

        foreach (var name in manifest.Indexes.Keys)
        {
            if (name != "sets" && name != "aiModels")
                throw new UpdateSecurityException("The update manifest index set is incomplete or unexpected.");
        }

        manifest.Indexes.TryGetValue("aiModels", out var aiModelsIndex);
        ValidateArtifact(setsIndex, UpdateResourceKind.Index, requireVersion: true);
        // Both index versions must equal the release sequence written with the invariant culture.
        // For example, sequence 1234 requires the version "1234".
        var expectedIndexVersion = manifest.ReleaseSequence.ToString(CultureInfo.InvariantCulture);
        if (!string.Equals(setsIndex.Version, expectedIndexVersion, StringComparison.Ordinal))
            throw new UpdateSecurityException("The update manifest index versions are not bound to its release sequence.");
        ValidateReleaseArtifactIdentity(setsIndex, manifest.ReleaseId, "sets-index");
        if (aiModelsIndex is not null)
        {
            ValidateArtifact(aiModelsIndex, UpdateResourceKind.Index, requireVersion: true);
            if (!string.Equals(aiModelsIndex.Version, expectedIndexVersion, StringComparison.Ordinal))
                throw new UpdateSecurityException("The update manifest index versions are not bound to its release sequence.");
            ValidateReleaseArtifactIdentity(aiModelsIndex, manifest.ReleaseId, "ai-models-index");
        }

        // The control and AI endpoints are pinned to fixed hosts and ports. Any other value
        // rejects the whole manifest.
        if (!string.Equals(manifest.Endpoints.Control.Host, "control.vendor.example", StringComparison.Ordinal) ||
            manifest.Endpoints.Control.Port != 5560 ||
            !string.Equals(manifest.Endpoints.Ai.Host, "ai.vendor.example", StringComparison.Ordinal) ||
            manifest.Endpoints.Ai.Port != 5555)
        {
            throw new UpdateSecurityException("The update manifest runtime endpoint contract is invalid.");
        }
    }

    /// <summary>
    /// Checks the product's extra JSON properties, those not bound to ProductDescriptor members,
    /// against an allow-list. With none present, there is nothing to check.
    /// </summary>
    private static void ValidatePublicProductMetadata(ProductDescriptor product)
    {
        if (product.ExtensionData is null)
            return;

        var knownProperties = new[]
        {
            "description", "category", "type", "scope", "licenseFileName",
            "productPageUrl", "installationVideoUrl", "defaultSymbols", "expertPath",
            "portableParams", "nonTrading", "portableNote", "autoInstallWithBots",
            "isFree", "ibDemo", "ibLive", "minPriceCents", "tradingPairs",
            "timeframes", "platforms"
        };
        var allowed = new HashSet<string>(knownProperties, StringComparer.Ordinal);
        // The allow-list is ordinal, so a differently cased name such as "Scope" is rejected here
        // as unknown.
        if (product.ExtensionData.Keys.Any(key => !allowed.Contains(key)))
        {
            throw new UpdateSecurityException(
                $"Product '{product.Id}' contains an unsupported public metadata field.");
        }

        // Published manifests may only carry a single public scope, and never demo credentials.
        var scopeProperties = product.ExtensionData
            .Where(pair => string.Equals(pair.Key, "scope", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // When scope is present, it must be the JSON string "public". A number or the string
        // "private" throws.
        if (scopeProperties.Length > 1 ||
            (scopeProperties.Length == 1 &&
             (scopeProperties[0].Value.ValueKind != JsonValueKind.String ||
              !string.Equals(scopeProperties[0].Value.GetString(), "public", StringComparison.Ordinal))))
        {
            throw new UpdateSecurityException(
                $"Product '{product.Id}' has a non-public scope in the public manifest.");
        }

        // Any key spelled demoKeys, in any casing, rejects the product.
        if (product.ExtensionData.Keys.Any(
                key => string.Equals(key, "demoKeys", StringComparison.OrdinalIgnoreCase)))
        {
            throw new UpdateSecurityException(
                $"Product '{product.Id}' embeds credentials in the public manifest.");
        }

        // The two path-like fields go to ManifestPathPolicy predicates. Absent or JSON-null values
        // are allowed.
        ValidateOptionalPathMetadata(product, "licenseFileName", ManifestPathPolicy.IsSafeLicenseFileName);
        ValidateOptionalPathMetadata(product, "expertPath", ManifestPathPolicy.IsSafeExpertPath);
    }

    private static void ValidateOptionalPathMetadata(
        ProductDescriptor product,
        string key,
        Func<string?, bool> validator)
    {
        // A missing key or a JSON null passes. A number, object or other non-string value fails
        // the kind check below.
        if (product.ExtensionData is null ||
            !product.ExtensionData.TryGetValue(key, out var value) ||
            value.ValueKind == JsonValueKind.Null)
            return;

        if (value.ValueKind != JsonValueKind.String || !validator(value.GetString()))
        {
            throw new UpdateSecurityException(
                $"Product '{product.Id}' contains an unsafe {key} value.");
        }
    }

    /// <summary>
    /// Every descriptor from EnumerateArtifacts must name a key and algorithm that the key store
    /// accepts.
    /// </summary>
    private static void ValidateArtifactTrust(
        UpdateManifest manifest,
        TrustedKeyStore trustedKeys)
    {
        foreach (var artifact in EnumerateArtifacts(manifest))
        {
            var signature = artifact.Signature ??
                throw new UpdateSecurityException("The artifact has no detached signature metadata.");
            trustedKeys.EnsureTrustedKey(signature.KeyId, signature.Algorithm);
        }
    }

    /// <summary>
    /// The path must have exactly six non-empty segments. Segment 0 and the last segment are free,
    /// while segments 1 to 4 must be the release ID, the component, the version and the first 16
    /// characters of the SHA-256. Example: "/x/rel-7/installer/1.0.0/" followed by 16 hash
    /// characters and a file name. It relies on ValidateArtifact having run first, which ensures an
    /// absolute URL and a 64-character hash, and each call in Validate keeps that order.
    /// </summary>
    private static void ValidateReleaseArtifactIdentity(
        ArtifactDescriptor artifact,
        string releaseId,
        string expectedComponent)
    {
        var artifactUri = new Uri(artifact.Url, UriKind.Absolute);
        var segments = artifactUri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length != 6 ||
            !string.Equals(segments[1], releaseId, StringComparison.Ordinal) ||
            !string.Equals(segments[2], expectedComponent, StringComparison.Ordinal) ||
            !string.Equals(segments[3], artifact.Version, StringComparison.Ordinal) ||
            !string.Equals(segments[4], artifact.Sha256[..16], StringComparison.Ordinal))
        {
            throw new UpdateSecurityException(
                "The release artifact URL is not bound to its release ID, version and SHA-256.");
        }
    }

    /// <summary>
    /// With no predicate, URLs are checked against UpdateEndpoints for the given resource kind. A
    /// predicate replaces that check.
    /// </summary>
    public static void ValidateArtifact(
        ArtifactDescriptor artifact,
        UpdateResourceKind resourceKind = UpdateResourceKind.Artifact,
        bool requireVersion = false,
        Func<Uri, bool>? allowedUriPredicate = null)
    {
        // The && binds tighter, so a blank version fails only when one is required, while a
        // version over 64 characters always fails.
        if (requireVersion && string.IsNullOrWhiteSpace(artifact.Version) ||
            artifact.Version.Length > 64)
            throw new UpdateSecurityException("The artifact version is invalid.");
        // A version that is present is checked for characters even when it is not required.
        if (!string.IsNullOrWhiteSpace(artifact.Version))
            ValidateVersion(artifact.Version, "artifact");

        // The size must be 1 byte to 64 GiB (68,719,476,736 bytes). The 64L keeps the product in
        // long arithmetic.
        if (artifact.SizeBytes <= 0 ||
            artifact.SizeBytes > 64L * 1024 * 1024 * 1024)
        {
            throw new UpdateSecurityException("The artifact size is invalid.");
        }

        // The hash must be exactly 64 hex digits, all lowercase. Comparing with ToLowerInvariant
        // rejects any uppercase digit.
        if (artifact.Sha256.Length != 64 ||
            !artifact.Sha256.All(Uri.IsHexDigit) ||
            !string.Equals(artifact.Sha256, artifact.Sha256.ToLowerInvariant(), StringComparison.Ordinal))
        {
            throw new UpdateSecurityException("The artifact SHA-256 is invalid.");
        }

        if (!Uri.TryCreate(artifact.Url, UriKind.Absolute, out var artifactUri))
            throw new UpdateSecurityException("The artifact URL is invalid.");
        var signature = artifact.Signature ??
            throw new UpdateSecurityException("The artifact has no detached signature metadata.");
        if (!Uri.TryCreate(signature.Url, UriKind.Absolute, out var signatureUri))
            throw new UpdateSecurityException("The artifact signature URL is invalid.");
        if (!string.Equals(
                signatureUri.AbsoluteUri,
                artifactUri.AbsoluteUri + ".sig",
                StringComparison.Ordinal))
        {
            throw new UpdateSecurityException("The artifact signature URL is not the exact sidecar URL.");
        }

        // Both the artifact URL and the signature URL must satisfy the predicate.
        if (allowedUriPredicate is not null)
        {
            if (!allowedUriPredicate(artifactUri) || !allowedUriPredicate(signatureUri))
                throw new UpdateSecurityException("The artifact URL is outside the caller's URI policy.");
        }
        else
        {
            // Only Artifact and Index map to a signature kind, so any other kind throws on this
            // path.
            var signatureUriKind = resourceKind switch
            {
                UpdateResourceKind.Artifact => UpdateResourceKind.ArtifactSignature,
                UpdateResourceKind.Index => UpdateResourceKind.IndexSignature,
                _ => throw new UpdateSecurityException("The descriptor resource kind is unsupported.")
            };

            UpdateEndpoints.EnsureAllowedUpdateUri(artifactUri, resourceKind);
            UpdateEndpoints.EnsureAllowedUpdateUri(signatureUri, signatureUriKind);
        }

        // The key ID must have no leading or trailing whitespace and be 1 to 128 characters long.
        // For artifact signatures this is the only format check.
        if (signature.KeyId != signature.KeyId.Trim() ||
            signature.KeyId.Length is < 1 or > 128)
        {
            throw new UpdateSecurityException("The artifact signature key ID is invalid.");
        }

        if (!string.Equals(signature.Algorithm, "RSA-PSS-SHA256", StringComparison.Ordinal) ||
            !string.Equals(signature.Encoding, "base64", StringComparison.Ordinal))
        {
            throw new UpdateSecurityException("The artifact signature metadata is unsupported.");
        }
    }

    /// <summary>
    /// Identifiers are 1 to 64 characters and must start with a letter or digit, so "-x" and ".x"
    /// fail.
    /// </summary>
    private static void ValidateIdentifier(string value, string field)
    {
        if (value.Length is < 1 or > 64 ||
            !char.IsAsciiLetterOrDigit(value[0]) ||
            !value.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'))
        {
            throw new UpdateSecurityException($"The {field} ID is invalid.");
        }
    }

    /// <summary>
    /// Same character set as identifiers, but the first character is not restricted.
    /// </summary>
    private static void ValidateVersion(string value, string field)
    {
        if (value.Length is < 1 or > 64 ||
            !value.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'))
        {
            throw new UpdateSecurityException($"The {field} version is invalid.");
        }
    }

    private static void ValidateMinimumVersion(string value, string field)
    {
        if (value.Length < 3 ||
            value.Length > 43 ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            !Version.TryParse(value, out var parsed) ||
            parsed.Major < 0 ||
            parsed.Minor < 0)
        {
            throw new UpdateSecurityException($"The {field} version is invalid.");
        }

        var components = value.Split('.');
        if (components.Length is < 2 or > 4 ||
            components.Any(component =>
                component.Length == 0 ||
                (component.Length > 1 && component[0] == '0') ||
                !component.All(char.IsAsciiDigit)))
        {
            throw new UpdateSecurityException($"The {field} version is invalid.");
        }
    }

    /// <summary>
    /// Yields bootstrapper, installer, Golden MT5, every index, then each product's image and mode
    /// artifacts, skipping nulls. ValidateArtifactTrust walks this sequence.
    /// </summary>
    internal static IEnumerable<ArtifactDescriptor> EnumerateArtifacts(UpdateManifest manifest)
    {
        if (manifest.Bootstrapper is not null)
            yield return manifest.Bootstrapper;
        if (manifest.Installer is not null)
            yield return manifest.Installer;
        if (manifest.GoldenMt5 is not null)
            yield return manifest.GoldenMt5;
        foreach (var index in manifest.Indexes.Values)
            yield return index;
        foreach (var product in manifest.Products)
        {
            if (product.ImageArtifact is not null)
                yield return product.ImageArtifact;
            foreach (var mode in product.Modes)
            {
                if (mode.Artifact is not null)
                    yield return mode.Artifact;
            }
        }
    }
}
