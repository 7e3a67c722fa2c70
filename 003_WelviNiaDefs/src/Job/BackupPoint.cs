namespace WelviNia.Defs.Job;

/// <summary>
/// Yedekleme noktasını temsil eden sınıf. Bir tam, diferansiyel ya da log yedeği.
/// </summary>
public class BackupPoint
{
    /// <summary>
    /// Bu noktayı temsil eden yedek dosyasının tam adresi.
    /// </summary>
    public FileInfo BackupFile { get; set; }
    /// <summary>
    /// Bu noktayı temsil eden yedeklemenin başlangıç tarihi.
    /// </summary>
    public DateTime BackupAt { get; set; }
    /// <summary>
    /// Bu noktayı temsil eden necesneye atanmış etiket.
    /// </summary>
    public object Tag { get; set; }
    /// <summary>
    /// Bu noktayı temsil eden yedekleme türü.
    /// </summary>
    public DbSqlBackupType BackupType { get; set; }
}
