using System;
using System.IO;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Канонические пути к state-файлам установщика. Всё живёт под каталогом
/// `%LOCALAPPDATA%\RalsaVex\Installer\` — state установщика только здесь,
/// никаких путей в корне exe-папки или Temp.
/// </summary>
public static class AppPaths
{
    /// <summary>Платформенная папка RalsaVex (общая для всех компонентов, напр. Bootstrapper).</summary>
    public static string LocalCompanyRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalsaVex");

    /// <summary>Per-product папка установщика. State/cache/logs живут здесь.</summary>
    public static string LocalAppRoot => Path.Combine(LocalCompanyRoot, "Installer");

    /// <summary>Per-user install/self-update surface for RalsaVexSetup.</summary>
    public static string BootstrapperRoot => Path.Combine(LocalCompanyRoot, "Bootstrapper");

    /// <summary>
    /// The setup executable is expected in the per-user bootstrapper folder, not in the installer
    /// folder.
    /// </summary>
    public static string BootstrapperExecutablePath => Path.Combine(BootstrapperRoot, "RalsaVexSetup.exe");

    /// <summary>
    /// Lock file beside the bootstrapper; its name marks a self-update transaction gate.
    /// </summary>
    public static string BootstrapperTransactionGatePath => Path.Combine(
        BootstrapperRoot,
        "self-update-transaction.lock");

    /// <summary>
    /// Start-menu programs folder of the current user, under a RalsaVex subfolder.
    /// </summary>
    public static string OfficialBootstrapperShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        "RalsaVex",
        "RalsaVex Setup.lnk");

    /// <summary>Кэш глобального manifest + downloaded бинарей.</summary>
    public static string CacheRoot => Path.Combine(LocalAppRoot, "Cache");

    /// <summary>Под-папка кэша для скачанных изображений витрины (robots/brokers/markets).</summary>
    public static string ImageCacheRoot => Path.Combine(CacheRoot, "images");

    /// <summary>
    /// Receipt file kept in the cache next to the cached manifest.
    /// </summary>
    public static string ManifestCacheReceiptPath => Path.Combine(CacheRoot, "manifest.receipt.json");

    /// <summary>Папка ai-months.</summary>
    public static string AiMonthsRoot => Path.Combine(LocalAppRoot, "AiMonths");

    /// <summary>Папка .installed (per-broker markers).</summary>
    public static string AiMonthsInstalledMetaDir => Path.Combine(AiMonthsRoot, "installed");

    /// <summary>Кэш скачанных zip файлов ai-month.</summary>
    public static string AiMonthsCacheDir => Path.Combine(CacheRoot, "ai-months");

    // ---- Sets -----------------------------------------------------------
    public static string SetsCacheRoot => Path.Combine(CacheRoot, "sets");
    /// <summary>
    /// Sets archive and its extracted contents share one cache folder, so clearing that folder
    /// removes both.
    /// </summary>
    public static string SetsZipPath => Path.Combine(SetsCacheRoot, "sets.zip");
    public static string SetsExtractDir => Path.Combine(SetsCacheRoot, "extracted");

    // ---- Per-product installs (Indicators / Libraries / Strategies) -----
    public static string ProductInstallsRoot => Path.Combine(LocalAppRoot, "ProductInstalls");

    // ---- Portable instances --------------------------------------------
    public static string PortableRoot => Path.Combine(LocalAppRoot, "Portable");
    /// <summary>
    /// Registry of portable instances lives beside, not inside, the portable folder.
    /// </summary>
    public static string PortableRegistryRoot => Path.Combine(LocalAppRoot, "PortableInstances");
    /// <summary>
    /// Cached archive kept under the cache root, so clearing the cache removes it as well.
    /// </summary>
    public static string GoldenMt5CachePath => Path.Combine(CacheRoot, "golden-mt5.zip");

    // ---- Portable bases (официальные дистрибутивы MT5/MT4 для portable mode) --
    /// <summary>Родитель portable bases (общая база).</summary>
    public static string PortableBasesRoot => Path.Combine(LocalAppRoot, "PortableBases");

    /// <summary>Реестр активных base-копий.</summary>
    public static string PortableBasesRegistryRoot => Path.Combine(LocalAppRoot, "PortableBasesRegistry");

    // ---- Doc-shown tracker (для gate перед download — какие продукты юзер видел) ----
    /// <summary>
    /// Папка с per-product маркерами — сигнал «юзер открыл страницу
    /// документации этого продукта».
    /// </summary>
    public static string DocShownRoot => Path.Combine(LocalAppRoot, "DocShown");

    /// <summary>
    /// Fixed location of the installer executable inside the per-user app folder.
    /// </summary>
    public static string CanonicalInstallerExecutablePath => Path.Combine(
        LocalAppRoot,
        "EvsaRa.exe");

    public static string SelfUpdateRoot => Path.Combine(LocalAppRoot, "SelfUpdate");

    /// <summary>
    /// Self-update files (staged exe, receipt, state, lock) all sit under one SelfUpdate folder.
    /// </summary>
    public static string SelfUpdateStagedInstallerPath => Path.Combine(
        SelfUpdateRoot,
        "staged-installer.exe");

    public static string SelfUpdateReceiptPath => Path.Combine(
        SelfUpdateRoot,
        "staged-installer-receipt.json");

    public static string SelfUpdateStatePath => Path.Combine(
        SelfUpdateRoot,
        "self-update-state.json");

    public static string SelfUpdateLockPath => Path.Combine(
        SelfUpdateRoot,
        "self-update.lock");

    /// <summary>
    /// This receipt and the bootstrapper lock sit in the app root, outside SelfUpdate.
    /// </summary>
    public static string BootstrapperVerifiedInstallerReceiptPath => Path.Combine(
        LocalAppRoot,
        "verified-installer-receipt.json");

    /// <summary>
    /// Separate from SelfUpdateLockPath; the two lock files have different paths.
    /// </summary>
    public static string BootstrapperInstanceLockPath => Path.Combine(
        LocalAppRoot,
        "bootstrapper-update.lock");
}
