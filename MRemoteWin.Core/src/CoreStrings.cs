/*
 * Holds every user-visible text of the core library as a property that picks its wording each time
 * it is read. Nothing is cached, so a change of the current thread's UI culture shows in the next
 * read. Texts with {0}, {1} or {2} are composite format strings that callers fill with
 * string.Format, and both wordings of a text use the same indices, so callers pass one argument
 * list for either language. LogDiskWriteFailed is the one text built here from its arguments, by
 * interpolation rather than by format indices.
 */
using System.Globalization;

namespace MRemoteWin.Core;

/// <summary>
/// The core library's user-visible texts, in Turkish under a Turkish UI culture and in English
/// otherwise. Each text takes exactly the placeholders its callers format into it.
/// </summary>
public static class CoreStrings
{
    /// <summary>
    /// Compares the two-letter language code by ordinal equality, so a UI culture of tr-TR or tr
    /// gives the Turkish text, and any other culture, including the invariant one, gives the
    /// English. CurrentUICulture belongs to the calling thread, so two threads with different UI
    /// cultures can get different wordings of the same property.
    /// </summary>
    private static string L(string english, string turkish) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? turkish : english;

    public static string BackupDamaged => L("The backup is damaged or has been changed.", "Yedek bozuk ya da değiştirilmiş.");
    public static string ConflictBackupFailed => L("The unsaved connections could not be backed up.", "Kaydedilmemiş bağlantıların yedeği alınamadı.");
    /// <summary>
    /// The {0} sits after the full sentence, so a detail formatted into it trails the explanation;
    /// formatting with an empty string leaves the sentence with a trailing space.
    /// </summary>
    public static string ConnectionFileUnreadable => L("The connection file could not be read and was set aside as .broken; an empty list was started. {0}", "Bağlantı dosyası okunamadı ve .broken olarak bir kenara kondu; boş bir liste başlatıldı. {0}");
    /// <summary>
    /// Formatting with the name Web gives "Web (copy)" in English and "Web (kopya)" in Turkish.
    /// </summary>
    public static string CopyName => L("{0} (copy)", "{0} (kopya)");
    /// <summary>
    /// {0} takes the name of what was being created and {1} the reason; both wordings put the
    /// reason after the colon.
    /// </summary>
    public static string CreateFailed => L("{0} could not be created: {1}", "{0} oluşturulamadı: {1}");
    public static string CreateOverOpenFile => L("{0} is the file that is open now; choose another name.", "{0} şu anda açık olan dosya; başka bir ad seçin.");
    /// <summary>
    /// Has no extension, so whatever adds one to this name works the same in both languages.
    /// </summary>
    public static string DefaultFileName => L("Connections", "Bağlantılar");
    public static string DefaultPanel => L("General", "Genel");
    public static string ExportFailed => L("The export failed: {0}", "Dışa aktarma başarısız oldu: {0}");
    public static string ExternalToolBatch => L("Batch files cannot be used as external tools.", "Toplu iş dosyaları dış araç olarak kullanılamaz.");
    public static string ExternalToolInvalid => L("The external tool list is not valid.", "Dış araç listesi geçerli değil.");
    public static string ExternalToolRejected => L("The external tool is not valid: it needs a name of 1 to 80 characters, its program as a full path, and arguments within the size limits.", "Dış araç geçerli değil: 1 ile 80 karakter arası bir ad, programın tam yolu ve boyut sınırları içinde bağımsız değişkenler gerekir.");
    public static string ExternalToolPlaceholder => L("An external tool argument has an unknown or unclosed placeholder.", "Bir dış araç bağımsız değişkeninde bilinmeyen ya da kapanmamış bir yer tutucu var.");
    public static string ExternalToolUnsafeValue => L("The connection's name, host or user name cannot be passed to an external tool.", "Bağlantının adı, sunucu adı ya da kullanıcı adı bir dış araca verilemez.");
    public static string ExternalToolsChanged => L("The external tools were changed elsewhere; reopen the list and try again.", "Dış araçlar başka bir yerde değiştirildi; listeyi yeniden açıp tekrar deneyin.");
    public static string FileBusy => L("Another program is writing the file.", "Dosyayı başka bir program yazıyor.");
    public static string FileChanged => L("The file was changed by someone else.", "Dosya başka biri tarafından değiştirildi.");
    public static string FileNotFound => L("The file does not exist.", "Dosya yok.");
    /// <summary>
    /// The reason goes after the colon in both wordings.
    /// </summary>
    public static string FileUnreadable => L("The file could not be read: {0}", "Dosya okunamadı: {0}");
    public static string ImportFileFailed => L("{0} could not be imported: {1}", "{0} içe aktarılamadı: {1}");
    /// <summary>
    /// In Turkish the {0} comes first in the sentence, but the index is the same, so the same
    /// single argument fills it.
    /// </summary>
    public static string ImportedFolder => L("Imported from {0}", "{0} dosyasından içe aktarılanlar");
    public static string InvalidColorDepth => L("The colour depth must be 8, 15, 16, 24 or 32.", "Renk derinliği 8, 15, 16, 24 ya da 32 olmalı.");
    public static string InvalidIdleMinutes => L("The idle time must be between 0 and 10080 minutes.", "Boşta kalma süresi 0 ile 10080 dakika arasında olmalı.");
    public static string InvalidJumpPort => L("The jump host port must be between 1 and 65535.", "Atlama sunucusunun bağlantı noktası 1 ile 65535 arasında olmalı.");
    public static string InvalidPort => L("The port must be between 1 and 65535.", "Bağlantı noktası 1 ile 65535 arasında olmalı.");
    public static string InvalidSshOptions => L("The identity file, jump host or jump user cannot be passed to ssh as written.", "Kimlik dosyası, atlama sunucusu ya da atlama kullanıcısı ssh'a yazıldığı gibi verilemez.");
    public static string JsonChildrenNotArray => L("An item's children are not a list.", "Bir öğenin alt öğeleri liste değil.");
    public static string JsonIdMissing => L("An item has no valid id.", "Bir öğenin geçerli kimliği yok.");
    public static string JsonNotAnObject => L("An item is not a JSON object.", "Bir öğe JSON nesnesi değil.");
    /// <summary>
    /// The \n splits the message into two lines: the first names what failed to open, the second
    /// carries the detail in {1}.
    /// </summary>
    public static string LaunchFellBack => L("{0} could not be opened, so the default connections were loaded instead.\n{1}", "{0} açılamadığı için varsayılan bağlantılar yüklendi.\n{1}");
    public static string LayoutGerman => L("German", "Almanca");
    public static string LayoutTurkishF => L("Turkish F", "Türkçe F");
    public static string LayoutTurkishQ => L("Turkish Q", "Türkçe Q");
    public static string LayoutUkEnglish => L("English (UK)", "İngilizce (Birleşik Krallık)");
    public static string LayoutUsEnglish => L("English (US)", "İngilizce (ABD)");
    /// <summary>
    /// {1} is a count; the Turkish text reorders the words but keeps both indices, so formatting
    /// with a path and 12 fills the same places in either language.
    /// </summary>
    public static string LogExported => L("Exported to {0} ({1} connections).", "{0} konumuna dışa aktarıldı ({1} bağlantı).");
    public static string LogExportedAt => L("Exported: {0}", "Dışa aktarma: {0}");
    public static string LogFilter => L("Filter: {0}", "Süzgeç: {0}");
    /// <summary>
    /// Takes the same two arguments in the same order as LogExported, a location in {0} and a count
    /// in {1}.
    /// </summary>
    public static string LogImportedFile => L("Imported {0} ({1} connections).", "{0} içe aktarıldı ({1} bağlantı).");
    public static string LogNewFile => L("Created {0}.", "{0} oluşturuldu.");
    public static string LogOpened => L("Opened {0}.", "{0} açıldı.");
    public static string LogSaved => L("Saved {0}.", "{0} kaydedildi.");
    public static string LogSavedAs => L("Saved as {0}.", "{0} olarak kaydedildi.");
    /// <summary>
    /// The Missing and ReadOnly pairs each have an Unsaved variant, which also says that changes
    /// were lost, and a shorter UseSaveAs variant; all four take the file name in {0}.
    /// </summary>
    public static string MissingUnsaved => L("{0} is missing; your changes are not saved. Use Save As to keep them.", "{0} bulunamıyor; değişiklikleriniz kaydedilmedi. Saklamak için Farklı Kaydet'i kullanın.");
    public static string MissingUseSaveAs => L("{0} is missing; use Save As.", "{0} bulunamıyor; Farklı Kaydet'i kullanın.");
    public static string MovedUnsaved => L("{0} was moved or deleted; your changes are not saved.", "{0} taşındı ya da silindi; değişiklikleriniz kaydedilmedi.");
    public static string NewerVersion => L("The file was written by a newer version of the program.", "Dosya programın daha yeni bir sürümüyle yazılmış.");
    public static string NoRootElement => L("The file has no root element.", "Dosyanın kök öğesi yok.");
    public static string NotAConnectionFile => L("The file is not a connection file.", "Dosya bir bağlantı dosyası değil.");
    public static string OpenFailed => L("{0} could not be opened: {1}", "{0} açılamadı: {1}");
    public static string PasswordNotSaved => L("The password was not saved.", "Parola kaydedilmedi.");
    public static string PasswordProtected => L("The file is protected by a master password.", "Dosya bir ana parolayla korunuyor.");
    /// <summary>
    /// {0} is where the passwords would have gone; the Turkish wording also takes it as a file.
    /// </summary>
    public static string PasswordsLeftInLockedVault => L("The passwords were not copied to {0} because the vault is locked.", "Kasa kilitli olduğu için parolalar {0} dosyasına kopyalanmadı.");
    public static string PasswordsNotCopied => L("The passwords were not copied.", "Parolalar kopyalanmadı.");
    public static string PasswordsNotSaved => L("The passwords were not saved.", "Parolalar kaydedilmedi.");
    public static string ReadOnlyUnsaved => L("{0} is read-only; your changes are not saved. Use Save As to keep them.", "{0} salt okunur; değişiklikleriniz kaydedilmedi. Saklamak için Farklı Kaydet'i kullanın.");
    public static string ReadOnlyUseSaveAs => L("{0} is read-only; use Save As.", "{0} salt okunur; Farklı Kaydet'i kullanın.");
    public static string RecoveryChanged => L("The file changed while the backup was being restored.", "Yedek geri yüklenirken dosya değişti.");
    public static string RecoveryFailed => L("The change could not be made.", "Değişiklik yapılamadı.");
    /// <summary>
    /// Has no placeholder and states the condition only in words.
    /// </summary>
    public static string RecoveryNeedsSave => L("This can be done only while the connection file is saved and up to date.", "Bu yalnızca bağlantı dosyası kaydedilmiş ve güncelken yapılabilir.");
    public static string RememberKeyClearFailed => L("The remembered vault key could not be removed.", "Hatırlanan kasa anahtarı silinemedi.");
    public static string SaveAsFailed => L("{0} could not be saved: {1}", "{0} kaydedilemedi: {1}");
    public static string SaveFailed => L("The connections could not be saved: {0}", "Bağlantılar kaydedilemedi: {0}");
    public static string SftpChanged => L("The file changed during the transfer.", "Aktarım sırasında dosya değişti.");
    public static string SftpExists => L("The file already exists.", "Dosya zaten var.");
    public static string SftpInvalidPacket => L("The SFTP server sent an invalid reply.", "SFTP sunucusu geçersiz bir yanıt gönderdi.");
    public static string SftpInvalidPath => L("The path is not valid.", "Yol geçerli değil.");
    public static string SftpNotFile => L("The path is not a regular file.", "Yol sıradan bir dosya değil.");
    public static string SftpOverwriteUnsupported => L("The server cannot replace an existing file.", "Sunucu var olan bir dosyanın yerine yenisini koyamıyor.");
    /// <summary>
    /// {0} takes the status number as the server sent it, so formatting with 4 shows "(status 4)".
    /// </summary>
    public static string SftpStatus => L("The SFTP server refused the request (status {0}).", "SFTP sunucusu isteği reddetti (durum {0}).");
    public static string TcpInvalidTarget => L("The host or port is not valid.", "Sunucu adı ya da bağlantı noktası geçerli değil.");
    public static string TcpNameNotResolved => L("The host name could not be resolved.", "Sunucu adı çözümlenemedi.");
    public static string TcpNotReachable => L("{0} is not reachable.", "{0} erişilebilir değil.");
    /// <summary>
    /// {0} takes the socket error code as given, with no text of its own.
    /// </summary>
    public static string TcpOther => L("Socket error {0}.", "Soket hatası {0}.");
    /// <summary>
    /// Takes three arguments in order, for example the target in {0}, where it was reached in {1}
    /// and the elapsed milliseconds in {2}; the Turkish text keeps the same indices.
    /// </summary>
    public static string TcpReachable => L("{0} is reachable at {1} ({2} ms).", "{0}, {1} üzerinden erişilebilir ({2} ms).");
    public static string TcpRefused => L("The connection was refused.", "Bağlantı reddedildi.");
    /// <summary>
    /// {0} takes the resolved addresses already joined into one string.
    /// </summary>
    public static string TcpResolved => L("Resolved to {0}", "Çözümlenen adresler: {0}");
    public static string TcpTimedOut => L("The connection timed out.", "Bağlantı zaman aşımına uğradı.");
    public static string TcpUnreachable => L("The network or host is unreachable.", "Ağ ya da sunucu erişilebilir değil.");
    public static string UndoUnavailable => L("There is nothing to undo or redo here.", "Burada geri alınacak ya da yinelenecek bir şey yok.");
    /// <summary>
    /// {0} takes the version found in the file.
    /// </summary>
    public static string UnsupportedVersion => L("This confCons.xml version ({0}) is not supported.", "Bu confCons.xml sürümü ({0}) desteklenmiyor.");
    public static string VaultLocked => L("The vault is locked.", "Kasa kilitli.");
    public static string VncAuthFailed => L("VNC authentication failed.", "VNC kimlik doğrulaması başarısız oldu.");
    /// <summary>
    /// VncAuthFailed is the text without a reason; this variant appends the reason after a colon.
    /// </summary>
    public static string VncAuthFailedReason => L("VNC authentication failed: {0}", "VNC kimlik doğrulaması başarısız oldu: {0}");
    public static string VncNotAServer => L("The server is not a VNC server.", "Sunucu bir VNC sunucusu değil.");
    public static string VncPasswordRequired => L("The VNC server needs a password.", "VNC sunucusu parola istiyor.");
    /// <summary>
    /// VncProtocolError, VncRefused and VncUnsupportedSecurity each add one detail in {0} after the
    /// colon.
    /// </summary>
    public static string VncProtocolError => L("VNC protocol error: {0}", "VNC protokol hatası: {0}");
    public static string VncRefused => L("The VNC server refused the connection: {0}", "VNC sunucusu bağlantıyı reddetti: {0}");
    public static string VncUnsupportedSecurity => L("The VNC server offers no supported security type: {0}", "VNC sunucusu desteklenen bir güvenlik türü sunmuyor: {0}");
    public static string WrongMasterPassword => L("The master password is wrong.", "Ana parola yanlış.");

    /// <summary>
    /// Path and reason are interpolated into both wordings before L chooses one, so braces inside
    /// them are never treated as format items. An empty path picks the wording without a location,
    /// for example "The log could not be written to disk: access denied", and any other path is
    /// named in the message.
    /// </summary>
    public static string LogDiskWriteFailed(string path, string reason) => path.Length == 0
        ? L($"The log could not be written to disk: {reason}", $"Günlük diske yazılamadı: {reason}")
        : L($"The log could not be written to {path}: {reason}", $"Günlük {path} konumuna yazılamadı: {reason}");
}
