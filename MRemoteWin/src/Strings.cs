/*
 * Maps each user-visible text to an English or a Turkish string, chosen again on every read from
 * the current UI culture. Each property passes both versions to L, which returns one of them. The
 * four methods do the same for log levels, RDP resolutions, SFTP job states and WebView2 error
 * statuses. Texts that hold {0} or {1} are composite-format strings that callers fill with
 * string.Format. Both language versions of a text carry the same placeholder numbers, though not
 * always in the same place in the sentence.
 */
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using MRemoteWin.Core;

namespace MRemoteWin;

/// <summary>
/// The program's user-visible texts, in Turkish under a Turkish UI culture (see
/// <see cref="Localization"/>) and in English otherwise. Each text takes exactly the placeholders
/// its callers format into it.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Returns the Turkish text when the current UI culture's language is Turkish, and the English
    /// text for every other language. The check uses the two-letter code, so tr-TR gives Turkish,
    /// while en-US, de-DE or the invariant culture give English. Every property below calls this on
    /// each read and nothing is cached. A text read after CurrentUICulture changes therefore
    /// follows the new culture, but text already placed in a control keeps the old language.
    /// </summary>
    private static string L(string english, string turkish) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? turkish : english;

    /// <summary>
    /// Plain commands like this one have no placeholders and can be shown as returned, with no
    /// formatting step.
    /// </summary>
    public static string Apply => L("Apply", "Uygula");
    public static string ClosePanel => L("Close panel", "Paneli kapat");
    /// <summary>
    /// {0} takes the panel name and {1} the number of sessions. A panel named Servers with 3
    /// sessions reads "Close the panel Servers and its 3 sessions?". The Turkish text uses the two
    /// placeholders in the same order.
    /// </summary>
    public static string ClosePanelMessage => L("Close the panel {0} and its {1} sessions?", "{0} paneli ve içindeki {1} oturum kapatılsın mı?");
    /// <summary>
    /// File dialog filter syntax: display names and patterns alternate, split by |, which gives two
    /// entries, one for *.xml and one for every file. Only the display names are translated; the
    /// patterns are identical in both languages, so the dialog matches the same files either way.
    /// </summary>
    public static string ConfConsFilter => L("confCons.xml|*.xml|All files (*.*)|*.*", "confCons.xml|*.xml|Tüm dosyalar (*.*)|*.*");
    /// <summary>
    /// A plain sentence with no placeholder; it names the master password of the file being read.
    /// </summary>
    public static string ConfConsPassword => L("This file is protected. Enter its master password.", "Bu dosya korumalı. Ana parolasını girin.");
    public static string Delete => L("Delete", "Sil");
    /// <summary>
    /// {0} is the name of the item to delete, and it appears once in each language.
    /// </summary>
    public static string DeleteMessage => L("Delete {0} and everything in it? Undo brings it back.", "{0} ve içindeki her şey silinsin mi? Geri Al ile geri gelir.");
    /// <summary>
    /// This has the same words as Delete but is a separate property, so changing one leaves the
    /// other as it is.
    /// </summary>
    public static string DeleteTitle => L("Delete", "Sil");
    public static string FieldColorDepth => L("Colour depth", "Renk derinliği");
    public static string FieldConsole => L("Connect to the console", "Konsola bağlan");
    public static string FieldDescription => L("Description", "Açıklama");
    public static string FieldDomain => L("Domain", "Etki alanı");
    public static string FieldGateway => L("Gateway", "Ağ geçidi");
    public static string FieldHost => L("Host", "Sunucu");
    public static string FieldIdentitiesOnly => L("Use only this identity", "Yalnızca bu kimliği kullan");
    public static string FieldIdentityFile => L("Identity file", "Kimlik dosyası");
    public static string FieldIgnoreCertificate => L("Do not check the server's certificate", "Sunucunun sertifikasını denetleme");
    /// <summary>
    /// The three inherit labels pair with FieldDomain, FieldPassword and FieldUsername. Each says
    /// that the value comes from the folder instead of from the connection itself.
    /// </summary>
    public static string FieldInheritDomain => L("Domain from the folder", "Etki alanı klasörden");
    public static string FieldInheritPassword => L("Password from the folder", "Parola klasörden");
    public static string FieldInheritUsername => L("User name from the folder", "Kullanıcı adı klasörden");
    public static string FieldJumpHost => L("Jump host", "Atlama sunucusu");
    public static string FieldJumpPort => L("Jump host port", "Atlama sunucusu bağlantı noktası");
    public static string FieldJumpUser => L("Jump host user", "Atlama sunucusu kullanıcısı");
    public static string FieldName => L("Name", "Ad");
    public static string FieldPanel => L("Panel", "Panel");
    /// <summary>
    /// The label tells the user that an empty box keeps the stored password as it is.
    /// </summary>
    public static string FieldPassword => L("New password (left empty: unchanged)", "Yeni parola (boş bırakılırsa değişmez)");
    public static string FieldPort => L("Port", "Bağlantı noktası");
    public static string FieldProtocol => L("Protocol", "Protokol");
    public static string FieldRedirectClipboard => L("Share the clipboard", "Panoyu paylaş");
    public static string FieldRedirectDrives => L("Share local drives", "Yerel sürücüleri paylaş");
    public static string FieldRedirectSound => L("Play sound here", "Sesi burada çal");
    public static string FieldResolution => L("Resolution", "Çözünürlük");
    /// <summary>
    /// The program name ssh stays in lower case inside the Turkish text as well.
    /// </summary>
    public static string FieldSshArguments => L("Extra ssh arguments", "Ek ssh bağımsız değişkenleri");
    public static string FieldUseAgent => L("Use the SSH agent", "SSH aracısını kullan");
    public static string FieldUsername => L("User name", "Kullanıcı adı");
    /// <summary>
    /// {0} follows a line break. With two skipped entries A and B joined by \n, the English text
    /// becomes three lines: the heading, then A, then B.
    /// </summary>
    public static string ImportSkipped => L("These connections were skipped:\n{0}", "Şu bağlantılar atlandı:\n{0}");
    public static string ImportTitle => L("Import", "İçe aktar");
    /// <summary>
    /// The trailing … is a single ellipsis character, not three dots, in both languages here and in
    /// the other menu texts that use it.
    /// </summary>
    public static string MenuChangeMasterPassword => L("Change the master password…", "Ana parolayı değiştir…");
    public static string MenuCloseOthers => L("Close the others", "Diğerlerini kapat");
    public static string MenuCopy => L("Copy", "Kopyala");
    public static string MenuCreateVault => L("Create the vault…", "Kasayı oluştur…");
    public static string MenuDuplicate => L("Duplicate", "Çoğalt");
    public static string MenuEdit => L("Edit", "Düzen");
    public static string MenuExport => L("Export…", "Dışa aktar…");
    public static string MenuFile => L("File", "Dosya");
    /// <summary>
    /// confCons.xml is a file name and stays unchanged in the Turkish text.
    /// </summary>
    public static string MenuImportConfCons => L("Import confCons.xml…", "confCons.xml içe aktar…");
    public static string MenuImportFile => L("Import a connection file…", "Bir bağlantı dosyasını içe aktar…");
    public static string MenuLockVault => L("Lock the vault", "Kasayı kilitle");
    /// <summary>
    /// The two backup entries and the two restore entries below each come in pairs: one for the
    /// connections file and one for the vault.
    /// </summary>
    public static string MenuBackupConnections => L("Back up the connections now", "Bağlantıları şimdi yedekle");
    public static string MenuBackupVault => L("Back up the vault now", "Kasayı şimdi yedekle");
    public static string MenuCollapseAll => L("Collapse all", "Tümünü daralt");
    public static string MenuExpandAll => L("Expand all", "Tümünü genişlet");
    public static string MenuMoveToPanel => L("Move to panel", "Panele taşı");
    public static string MenuNewConnection => L("New connection", "Yeni bağlantı");
    public static string MenuNewFile => L("New file…", "Yeni dosya…");
    public static string MenuNextTab => L("Next tab", "Sonraki sekme");
    public static string MenuNextPanel => L("Next panel", "Sonraki panel");
    public static string MenuOpen => L("Open", "Aç");
    public static string MenuOpenFile => L("Open file…", "Dosya aç…");
    public static string MenuOpenNewTab => L("Open in a new tab", "Yeni sekmede aç");
    public static string MenuPaste => L("Paste", "Yapıştır");
    public static string MenuPreviousTab => L("Previous tab", "Önceki sekme");
    public static string MenuPreviousPanel => L("Previous panel", "Önceki panel");
    public static string MenuReconnectAll => L("Reconnect all", "Tümünü yeniden bağla");
    public static string MenuRecentFiles => L("Recent files", "Son dosyalar");
    public static string MenuRedo => L("Redo", "Yinele");
    /// <summary>
    /// The Turkish text also keeps the file name confCons.xml as written.
    /// </summary>
    public static string MenuRefreshPasswords => L("Refresh passwords from confCons.xml…", "Parolaları confCons.xml dosyasından yenile…");
    public static string MenuRestoreConnections => L("Restore a backup of the connections…", "Bağlantıların bir yedeğini geri yükle…");
    public static string MenuRestoreVault => L("Restore a backup of the vault…", "Kasanın bir yedeğini geri yükle…");
    public static string MenuSaveAs => L("Save as…", "Farklı kaydet…");
    public static string MenuSessions => L("Sessions", "Oturumlar");
    public static string MenuSort => L("Sort", "Sırala");
    public static string MenuUndo => L("Undo", "Geri al");
    public static string MenuUnlockVault => L("Unlock the vault…", "Kasanın kilidini aç…");
    public static string MenuVault => L("Vault", "Kasa");
    public static string NewConnection => L("New connection", "Yeni bağlantı");
    /// <summary>
    /// The Turkish value uses only ASCII letters, unlike the other Turkish texts in this class.
    /// </summary>
    public static string NewFileName => L("connections", "baglantilar");
    public static string NewFolder => L("New folder", "Yeni klasör");
    /// <summary>
    /// Prompts here and in PanelNamePrompt end in a colon and take no placeholder.
    /// </summary>
    public static string NewFolderPrompt => L("Name of the new folder:", "Yeni klasörün adı:");
    public static string NewPanel => L("New panel", "Yeni panel");
    public static string PanelNamePrompt => L("Name of the panel:", "Panelin adı:");
    /// <summary>
    /// {0} is a count; with 5 the English text reads "5 passwords were refreshed." and the Turkish
    /// text "5 parola yenilendi.".
    /// </summary>
    public static string PasswordsRefreshed => L("{0} passwords were refreshed.", "{0} parola yenilendi.");
    public static string RenamePanel => L("Rename panel", "Paneli yeniden adlandır");
    /// <summary>
    /// Like RestoreVaultPrompt, this ends in a colon and has no placeholder of its own.
    /// </summary>
    public static string RestoreConnectionsPrompt => L("Restore the connections as they were saved at:", "Bağlantıları şu anda kaydedildikleri gibi geri yükle:");
    public static string RestoreNone => L("There is no backup yet.", "Henüz yedek yok.");
    public static string RestoreTitle => L("Restore a backup", "Bir yedeği geri yükle");
    public static string RestoreVaultPassword => L("The master password of that vault:", "O kasanın ana parolası:");
    public static string RestoreVaultPrompt => L("Restore the vault as it was saved at:", "Kasayı şu anda kaydedildiği gibi geri yükle:");
    /// <summary>
    /// {0} is filled in after the colon, at the end of the sentence in both languages.
    /// </summary>
    public static string BackupMade => L("A backup was made: {0}", "Bir yedek alındı: {0}");
    public static string BackupNone => L("There is no file to back up yet.", "Henüz yedeklenecek bir dosya yok.");
    public static string BackupTitle => L("Back up", "Yedekle");
    /// <summary>
    /// A long hint with no placeholders; both versions name the same two ways to open a connection
    /// and the typed address.
    /// </summary>
    public static string EmptyHint => L("Open a connection from the tree with a double-click or Enter, or type an address above it to connect at once.", "Ağaçtaki bir bağlantıyı çift tıklayarak ya da Enter ile açın veya hemen bağlanmak için ağacın üstüne bir adres yazın.");
    /// <summary>
    /// A plain sentence with no placeholder, in two parts joined by a colon.
    /// </summary>
    public static string PasswordNotStored => L("The password was not saved: the vault was not opened. It is still in the box.", "Parola kaydedilmedi: kasa açılmadı. Hâlâ kutuda duruyor.");
    /// <summary>
    /// The Turkish text carries the Turkish word for Resume, matching SftpResume.
    /// </summary>
    public static string SftpPaused => L("Paused: the queue waits for Resume.", "Duraklatıldı: kuyruk Sürdür'ü bekliyor.");
    public static string TrustSmartCards => L("Your smart cards will be shared with the remote computer.", "Akıllı kartlarınız uzak bilgisayarla paylaşılacak.");
    public static string Revert => L("Revert", "Geri döndür");
    /// <summary>
    /// {0} takes the name that was connected to. In Turkish it comes before the verb, but there is
    /// still only one placeholder.
    /// </summary>
    public static string VncConnectedTo => L("Connected to {0}.", "{0} sunucusuna bağlanıldı.");
    /// <summary>
    /// {0} sits inside parentheses; a reason such as one returned by WebError gives "The page could
    /// not be opened (the host name was not found).".
    /// </summary>
    public static string WebFailed => L("The page could not be opened ({0}).", "Sayfa açılamadı ({0}).");
    public static string WebNoAddress => L("The host is not a web address this window can open.", "Sunucu, bu pencerenin açabileceği bir web adresi değil.");
    public static string WebStartFailed => L("The web view could not be started: {0}", "Web görünümü başlatılamadı: {0}");
    /// <summary>
    /// {0} comes first and {1} after the colon in both languages.
    /// </summary>
    public static string LogToolStarted => L("Started {0}: {1}", "{0} başlatıldı: {1}");
    public static string MenuExternalTools => L("External tools", "Dış araçlar");
    public static string MenuFileTransfer => L("File transfer…", "Dosya aktarımı…");
    public static string MenuManageTools => L("External tools…", "Dış araçlar…");
    public static string MenuTestConnection => L("Test connection", "Bağlantıyı sına");
    /// <summary>
    /// The square brackets are literal text marking the optional parts of the address, not format
    /// items.
    /// </summary>
    public static string QuickConnectHint => L("Quick connect: [user@]host[:port]", "Hızlı bağlan: [kullanıcı@]sunucu[:bağlantı noktası]");
    /// <summary>
    /// The \" escapes put literal double quotes around {0}, so "abc" shows as "abc" in quotes in
    /// the message.
    /// </summary>
    public static string QuickConnectInvalid => L("\"{0}\" is not an address to connect to.", "\"{0}\" bağlanılabilecek bir adres değil.");
    public static string SftpCancelled => L("Cancelled.", "İptal edildi.");
    public static string SftpClearFinished => L("Clear finished", "Bitenleri temizle");
    public static string SftpDownload => L("Download…", "İndir…");
    public static string SftpGo => L("Go", "Git");
    /// <summary>
    /// A plain sentence with no placeholder that names both things file transfer needs.
    /// </summary>
    public static string SftpNotPossible => L("File transfer needs a user name, and SSH options that ssh can pass as written.", "Dosya aktarımı için bir kullanıcı adı ve ssh'ın yazıldığı gibi verebileceği SSH seçenekleri gerekir.");
    public static string SftpResume => L("Resume", "Sürdür");
    /// <summary>
    /// {0} follows an em dash, a single character, in both languages.
    /// </summary>
    public static string SftpTitle => L("File transfer — {0}", "Dosya aktarımı — {0}");
    public static string SftpUp => L("Up", "Yukarı");
    public static string SftpUpload => L("Upload…", "Yükle…");
    public static string TestTitle => L("Test {0}", "{0} sınaması");
    public static string ToolAdd => L("Add…", "Ekle…");
    /// <summary>
    /// The braces here are literal names shown to the user, not composite-format items. Passing
    /// this text to string.Format would throw a FormatException, because {host} is not a numbered
    /// item.
    /// </summary>
    public static string ToolArguments => L("Arguments, one per line; {host}, {port}, {username}, {name} and {protocol} are filled in", "Bağımsız değişkenler, her satıra bir tane; {host}, {port}, {username}, {name} ve {protocol} doldurulur");
    /// <summary>
    /// {0} starts on a new line after the heading, so a long command line stands on its own line.
    /// </summary>
    public static string ToolConfirm => L("This will run:\n{0}", "Şu çalıştırılacak:\n{0}");
    public static string ToolEdit => L("Edit…", "Düzenle…");
    public static string ToolExecutable => L("Program (full path)", "Program (tam yol)");
    /// <summary>
    /// {0} follows the colon and comes at the end of the sentence.
    /// </summary>
    public static string ToolInvalid => L("The tool cannot be saved: {0}", "Araç kaydedilemiyor: {0}");
    public static string ToolRun => L("Run", "Çalıştır");
    public static string ToolsTitle => L("External tools", "Dış araçlar");
    /// <summary>
    /// {0} also comes last, after the colon.
    /// </summary>
    public static string ToolsUnreadable => L("The external tool list could not be read: {0}", "Dış araç listesi okunamadı: {0}");
    /// <summary>
    /// Two placeholders on two lines: {0} takes the failure reason, and {1} the place to install
    /// from, in the second sentence.
    /// </summary>
    public static string BridgeFailedMessage => L("Moving to the installed version failed: {0}\nYou can install it yourself from {1}.", "Kurulu sürüme geçiş başarısız oldu: {0}\nKendiniz {1} adresinden kurabilirsiniz.");
    public static string BridgeFailedTitle => L("Move failed", "Geçiş başarısız");
    public static string BridgeLater => L("Later", "Sonra");
    public static string BridgeMessage => L("An installed version of the program is available. Move your connections and settings to it now?", "Programın kurulu bir sürümü var. Bağlantılarınız ve ayarlarınız şimdi ona taşınsın mı?");
    public static string BridgeMove => L("Move", "Taşı");
    /// <summary>
    /// {0} takes the installer's exit code as a number.
    /// </summary>
    public static string BridgeSetupFailed => L("The installer ended with code {0}.", "Kurulum programı {0} koduyla sona erdi.");
    public static string BridgeTitle => L("Move to the installed version", "Kurulu sürüme geç");
    public static string LogBridgeFailed => L("Moving to the installed version failed: {0}", "Kurulu sürüme geçiş başarısız oldu: {0}");
    public static string Ok => L("OK", "Tamam");
    public static string Close => L("Close", "Kapat");
    public static string CloseAnyway => L("Close anyway", "Yine de kapat");
    /// <summary>
    /// {0} takes the file name, once in each language. Both options in the text match
    /// ConflictReload and ConflictOverwrite.
    /// </summary>
    public static string ConflictMessage => L("{0} was changed by another program while you had unsaved changes here. Reload it (your changes are kept in the backups) or overwrite it with yours (its version is kept in the backups)?", "Burada kaydedilmemiş değişiklikleriniz varken {0} başka bir program tarafından değiştirildi. Yeniden yüklensin mi (değişiklikleriniz yedeklerde saklanır), yoksa sizinkiyle üzerine mi yazılsın (onun sürümü yedeklerde saklanır)?");
    public static string ConflictOverwrite => L("Overwrite", "Üzerine yaz");
    public static string ConflictReload => L("Reload", "Yeniden yükle");
    public static string ConflictTitle => L("The file changed", "Dosya değişti");
    public static string Connect => L("Connect", "Bağlan");
    public static string Connections => L("Connections", "Bağlantılar");
    public static string ErrorTitle => L("Error", "Hata");
    public static string Exit => L("Exit", "Çıkış");
    /// <summary>
    /// The text is the same in both cultures, so each language name appears in its own language
    /// whatever the current language is; LanguageTurkish does the same.
    /// </summary>
    public static string LanguageEnglish => L("English", "English");
    /// <summary>
    /// Same words as ThemeSystem, but kept as a separate property.
    /// </summary>
    public static string LanguageSystem => L("As Windows", "Windows'taki gibi");
    public static string LanguageTurkish => L("Türkçe", "Türkçe");
    public static string Later => L("Later", "Sonra");
    public static string LogOpening => L("Opening {0}.", "{0} açılıyor.");
    public static string Logs => L("Logs", "Günlükler");
    public static string LogsAll => L("All connections", "Tüm bağlantılar");
    public static string LogsExport => L("Export…", "Dışa aktar…");
    /// <summary>
    /// {0} follows the colon in both languages.
    /// </summary>
    public static string LogUpdateFailed => L("The update check failed: {0}", "Güncelleme denetimi başarısız oldu: {0}");
    /// <summary>
    /// {0} takes a version; the Turkish text puts it first.
    /// </summary>
    public static string LogUpdateInstalling => L("Installing version {0} on exit.", "{0} sürümü çıkışta kuruluyor.");
    /// <summary>
    /// The key name Alt in parentheses stays the same in both languages.
    /// </summary>
    public static string Menu => L("Menu (Alt)", "Menü (Alt)");
    public static string MenuCheckUpdates => L("Check for updates", "Güncellemeleri denetle");
    public static string MenuSettings => L("Settings…", "Ayarlar…");
    /// <summary>
    /// {0} takes the program and {1} the exit code, in the same order in both languages.
    /// </summary>
    public static string ExtAppExited => L("{0} ended with exit code {1}.", "{0} {1} çıkış koduyla sona erdi.");
    public static string ExtAppNotConfirmed => L("The program's command line was not confirmed, so it did not run.", "Programın komut satırı onaylanmadığı için çalıştırılmadı.");
    /// <summary>
    /// {0} sits between literal double quotes made with \" escapes.
    /// </summary>
    public static string ExtAppToolMissing => L("There is no external tool named \"{0}\".", "\"{0}\" adında bir dış araç yok.");
    /// <summary>
    /// {0} takes a protocol name and starts the sentence in both languages.
    /// </summary>
    public static string ProtocolNotAvailable => L("{0} connections cannot be shown in this window.", "{0} bağlantıları bu pencerede gösterilemez.");
    public static string Reconnect => L("Reconnect", "Yeniden bağlan");
    public static string SettingsLanguage => L("Language", "Dil");
    public static string SettingsRestart => L("Restart now to change the language", "Dili değiştirmek için şimdi yeniden başlat");
    public static string SettingsTheme => L("Theme", "Tema");
    public static string SettingsTitle => L("Settings", "Ayarlar");
    public static string SettingsVerbose => L("Verbose SSH logging", "Ayrıntılı SSH günlüğü");
    /// <summary>
    /// StateConnected and StateConnecting begin in lower case, while StateDisconnected starts with
    /// a capital letter.
    /// </summary>
    public static string StateConnected => L("connected", "bağlı");
    public static string StateConnecting => L("connecting…", "bağlanıyor…");
    public static string StateDisconnected => L("Disconnected", "Bağlantı kesildi");
    public static string ThemeDark => L("Dark", "Koyu");
    public static string ThemeLight => L("Light", "Açık");
    public static string ThemeSystem => L("As Windows", "Windows'taki gibi");
    /// <summary>
    /// The shortcut Ctrl+B is spelled the same way in both languages.
    /// </summary>
    public static string ToggleConnections => L("Connections (Ctrl+B)", "Bağlantılar (Ctrl+B)");
    public static string TogglePin => L("Hide the connections automatically", "Bağlantıları kendiliğinden gizle");
    /// <summary>
    /// {0} takes the name of what could not be saved, once in each language.
    /// </summary>
    public static string UnsavedMessage => L("The changes to {0} could not be saved and will be lost.", "{0} üzerindeki değişiklikler kaydedilemedi ve kaybolacak.");
    public static string UnsavedTitle => L("Unsaved changes", "Kaydedilmemiş değişiklikler");
    public static string UpdateInstall => L("Install and restart", "Kur ve yeniden başlat");
    public static string UpdateLater => L("Later", "Sonra");
    /// <summary>
    /// {0} takes the version that is running, inside parentheses.
    /// </summary>
    public static string UpdatesNone => L("You have the newest version ({0}).", "En yeni sürüme sahipsiniz ({0}).");
    public static string UpdatesNotInstalled => L("Only an installed copy of the program can update itself.", "Programın yalnızca kurulu bir kopyası kendini güncelleyebilir.");
    public static string UpdateSkip => L("Skip this version", "Bu sürümü atla");
    public static string UpdatesTitle => L("Updates", "Güncellemeler");
    public static string VaultForget => L("Forget the vault", "Kasayı unut");
    /// <summary>
    /// A plain question with no placeholder; it also says that a backup of the vault file is kept.
    /// </summary>
    public static string VaultForgetConfirm => L("Forget the vault and every saved password in it? A backup of the vault file is kept.", "Kasa ve içindeki tüm kayıtlı parolalar unutulsun mu? Kasa dosyasının bir yedeği saklanır.");
    public static string VaultRemember => L("Remember on this computer", "Bu bilgisayarda hatırla");

    /// <summary>
    /// Same filter syntax as ConfConsFilter: one entry for *.json and one for every file, with only
    /// the display names translated.
    /// </summary>
    public static string ConnectionFilter => L("Connection files (*.json)|*.json|All files (*.*)|*.*", "Bağlantı dosyaları (*.json)|*.json|Tüm dosyalar (*.*)|*.*");
    /// <summary>
    /// A filter with a single entry, so the dialog offers only *.txt.
    /// </summary>
    public static string TextFilter => L("Text (*.txt)|*.txt", "Metin (*.txt)|*.txt");

    /// <summary>
    /// The default arm serves Error and also any value not named above, so an undefined level shows
    /// as Error instead of throwing.
    /// </summary>
    public static string Level(LogLevel level) => level switch
    {
        LogLevel.Debug => L("Debug", "Hata ayıklama"),
        LogLevel.Info => L("Info", "Bilgi"),
        LogLevel.Warning => L("Warning", "Uyarı"),
        _ => L("Error", "Hata"),
    };

    /// <summary>
    /// The three scaling modes are translated; the fixed sizes are the same in both languages and
    /// use the multiplication sign ×, not the letter x. Every value not named above, including one
    /// outside the enum, falls to the last arm and shows 1920 × 1080.
    /// </summary>
    public static string Resolution(RdpResolution resolution) => resolution switch
    {
        RdpResolution.FitToWindow => L("Fit to the window", "Pencereye sığdır"),
        RdpResolution.Fullscreen => L("Full screen", "Tam ekran"),
        RdpResolution.SmartSize => L("Scaled to the window", "Pencereye ölçekle"),
        RdpResolution.R1024x768 => "1024 × 768",
        RdpResolution.R1280x1024 => "1280 × 1024",
        _ => "1920 × 1080",
    };

    /// <summary>
    /// All texts are lower case. The last arm gives "cancelled" for every value not named above,
    /// which keeps it apart from Cancelling, which gives "cancelling".
    /// </summary>
    public static string SftpState(SftpJobState state) => state switch
    {
        SftpJobState.Queued => L("queued", "sırada"),
        SftpJobState.Running => L("running", "sürüyor"),
        SftpJobState.Cancelling => L("cancelling", "iptal ediliyor"),
        SftpJobState.Completed => L("done", "bitti"),
        SftpJobState.Failed => L("failed", "başarısız"),
        _ => L("cancelled", "iptal edildi"),
    };

    /// <summary>Why a web page could not be opened, in the words of the WebView2 error.</summary>
    public static string WebError(CoreWebView2WebErrorStatus status) => status switch
    {
        CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect or CoreWebView2WebErrorStatus.CertificateExpired
            or CoreWebView2WebErrorStatus.ClientCertificateContainsErrors or CoreWebView2WebErrorStatus.CertificateRevoked
            or CoreWebView2WebErrorStatus.CertificateIsInvalid => L("the server's certificate is not valid", "sunucunun sertifikası geçerli değil"),
        CoreWebView2WebErrorStatus.HostNameNotResolved => L("the host name was not found", "sunucu adı bulunamadı"),
        CoreWebView2WebErrorStatus.Timeout => L("the server did not answer in time", "sunucu zamanında yanıt vermedi"),
        CoreWebView2WebErrorStatus.ServerUnreachable or CoreWebView2WebErrorStatus.CannotConnect => L("the server could not be reached", "sunucuya ulaşılamadı"),
        CoreWebView2WebErrorStatus.ConnectionAborted or CoreWebView2WebErrorStatus.ConnectionReset or CoreWebView2WebErrorStatus.Disconnected
            => L("the connection was broken off", "bağlantı koptu"),
        CoreWebView2WebErrorStatus.ValidAuthenticationCredentialsRequired or CoreWebView2WebErrorStatus.ValidProxyAuthenticationRequired
            => L("the server asks for a sign-in", "sunucu oturum açılmasını istiyor"),
        CoreWebView2WebErrorStatus.OperationCanceled => L("the page was cancelled", "sayfa iptal edildi"),
        _ => string.Format(L("error {0}", "hata {0}"), (int)status),
    };

    /// <summary>
    /// Texts from here to the end follow the same rule as above: a {0} is filled by the caller, and
    /// texts without one are shown as they are.
    /// </summary>
    public static string Cancel => L("Cancel", "İptal");
    /// <summary>
    /// {0} takes the numeric error the RDP control reported, inside parentheses.
    /// </summary>
    public static string RdpFatalError => L("The RDP control failed (error {0}).", "RDP denetimi başarısız oldu (hata {0}).");
    public static string RdpLoggedOn => L("Logged on.", "Oturum açıldı.");
    public static string RdpLogonError => L("The logon failed (error {0}).", "Oturum açma başarısız oldu (hata {0}).");
    /// <summary>
    /// {0} takes a notice code; the text shows it as given.
    /// </summary>
    public static string RdpLogonNotice => L("Logon notice (code {0}).", "Oturum açma bildirimi (kod {0}).");
    public static string RdpMissing => L("The Remote Desktop control is not installed on this computer.", "Uzak Masaüstü denetimi bu bilgisayarda kurulu değil.");
    public static string RdpStartFailed => L("The RDP connection could not be started: {0}", "RDP bağlantısı başlatılamadı: {0}");
    /// <summary>
    /// {0} takes the disconnect reason code inside parentheses.
    /// </summary>
    public static string RdpReasonCode => L("Disconnected (reason {0}).", "Bağlantı kesildi (neden {0}).");
    public static string Save => L("Save", "Kaydet");
    /// <summary>
    /// A plain sentence with no placeholder, naming the three values that were checked.
    /// </summary>
    public static string SshBadHost => L("The host, user name or SSH options cannot be passed to ssh as written.", "Sunucu, kullanıcı adı ya da SSH seçenekleri ssh'a yazıldığı gibi verilemez.");
    /// <summary>
    /// {0} takes ssh's exit code; the sentence points the user to the log shown above it.
    /// </summary>
    public static string SshExitFailure => L("ssh ended with code {0}; the log above says why.", "ssh {0} koduyla sona erdi; nedeni yukarıdaki günlükte.");
    /// <summary>
    /// The \\ escape yields one backslash, so the text reads ssh\ssh.exe, a path beside the
    /// program.
    /// </summary>
    public static string SshMissing => L("ssh\\ssh.exe or mrm-askpass.exe is missing beside the program.", "Programın yanında ssh\\ssh.exe ya da mrm-askpass.exe yok.");
    /// <summary>
    /// {0} takes the exit code reported by the remote side.
    /// </summary>
    public static string SshRemoteExit => L("The remote side ended with code {0}.", "Uzak taraf {0} koduyla sona erdi.");
    public static string SshStartFailed => L("ssh could not be started: {0}", "ssh başlatılamadı: {0}");
    /// <summary>
    /// Each Trust sentence names one setting. TrustFooter has no placeholder, and TrustSsh,
    /// TrustSshArguments and TrustTitle each take one {0}.
    /// </summary>
    public static string TrustCertificate => L("The server's certificate will not be checked.", "Sunucunun sertifikası denetlenmeyecek.");
    public static string TrustDrives => L("Your local drives will be shared with the remote computer.", "Yerel sürücüleriniz uzak bilgisayarla paylaşılacak.");
    public static string TrustFooter => L("Connect only if you trust where this connection came from.", "Yalnızca bu bağlantının geldiği yere güveniyorsanız bağlanın.");
    /// <summary>
    /// {0} takes the list of ssh options and comes after the colon.
    /// </summary>
    public static string TrustSsh => L("It passes these ssh options: {0}", "Şu ssh seçeneklerini veriyor: {0}");
    public static string TrustSshArguments => L("Extra arguments: {0}", "Ek bağımsız değişkenler: {0}");
    /// <summary>
    /// {0} takes the connection; the Turkish question keeps a single placeholder.
    /// </summary>
    public static string TrustTitle => L("Connect to {0}?", "{0} sunucusuna bağlanılsın mı?");
    public static string UpdateDownloadFailed => L("The download failed: {0}", "İndirme başarısız oldu: {0}");
    /// <summary>
    /// Callers pass only the number, and the percent sign is part of the text: after the number in
    /// English and before it in Turkish. So 42 gives "Downloading… 42%" and "İndiriliyor… %42".
    /// </summary>
    public static string UpdateDownloading => L("Downloading… {0}%", "İndiriliyor… %{0}");
    /// <summary>
    /// {1} appears before {0} in both languages. Formatting it with A and then B gives "Version B
    /// is available; you have A.", so {0} must be the version the user has.
    /// </summary>
    public static string UpdateVersions => L("Version {1} is available; you have {0}.", "{1} sürümü çıktı; sizdeki {0}.");
    /// <summary>
    /// This and VaultCreateMessage ask for the password twice; VaultMismatch is the text for when
    /// the two entries differ.
    /// </summary>
    public static string VaultChangeMessage => L("Enter the new master password twice.", "Yeni ana parolayı iki kez girin.");
    public static string VaultChangeTitle => L("Change the master password", "Ana parolayı değiştir");
    /// <summary>
    /// .corrupt is a literal file name suffix and stays the same in the Turkish text.
    /// </summary>
    public static string VaultCorrupt => L("The vault file is damaged. Forget it to start a new, empty vault; the damaged file is kept as .corrupt.", "Kasa dosyası bozuk. Yeni ve boş bir kasa başlatmak için unutun; bozuk dosya .corrupt olarak saklanır.");
    public static string VaultCreateMessage => L("Passwords are kept encrypted with a master password. Enter it twice.", "Parolalar bir ana parolayla şifrelenmiş olarak saklanır. Onu iki kez girin.");
    public static string VaultCreateTitle => L("Create the vault", "Kasayı oluştur");
    /// <summary>
    /// {0} takes the reason and comes after the colon.
    /// </summary>
    public static string VaultFailed => L("The vault could not be opened or saved: {0}", "Kasa açılamadı ya da kaydedilemedi: {0}");
    public static string VaultMismatch => L("The two passwords differ.", "İki parola birbirini tutmuyor.");
    public static string VaultOpen => L("Unlock", "Kilidi aç");
    public static string VaultUnlockMessage => L("Enter the master password to use the saved passwords.", "Kayıtlı parolaları kullanmak için ana parolayı girin.");
    public static string VaultUnlockTitle => L("Unlock the vault", "Kasanın kilidini aç");
    /// <summary>
    /// A plain sentence with no placeholder.
    /// </summary>
    public static string VaultWrongPassword => L("The master password is wrong.", "Ana parola yanlış.");
}
