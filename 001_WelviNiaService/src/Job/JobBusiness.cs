#region Using Directives

using WelviNia.Context.Data;
using WelviNia.Defs;
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Backup;
using WelviNia.Defs.Job;
using WelviNia.Defs.Job.Core;
using static WelviNia.Defs.Job.Core.Enums;
using WelviNia.Defs.Messasges;
using WelviNia.Defs.Messasges.Data.Destination;
using WelviNia.Defs.Native;
using WelviNia.Destination;
using WelviNia.Destination.FtpImpl;
using WelviNia.Service.Backups;
using WelviNia.Service.Handling;
using WelviNia.Service.Storage;
using WelviNia.Tools;
using WelviNia.Tools.Encryption;
using FluentFTP;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using SevenZip;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using static WelviNia.Defs.Native.Win32;
using static WelviNia.Destination.Tools;
using static WelviNia.Service.Handling.JobActions;
using CompressionLevel = SevenZip.CompressionLevel;
using JsonSerializer = System.Text.Json.JsonSerializer;

#endregion

namespace WelviNia.Service.Job;

#pragma warning disable CS0168, CA1416

public class JobBusiness
{
   /// <summary>
   /// Set from the arguments at the start of every RunJob call, so each one holds the values of the
   /// most recent run, including runs that are then refused; RunJob builds its RunningJob record
   /// from them.
   /// </summary>
   public static string cJobName;
   public static long cBackupId;
   public static long cJobId;
   public static int cClientJobId;
   public static string cClientKey;
   public static DateTimeOffset? cLastRunAt;

   /// <summary>
   /// Backup ids whose run should stop. CancelJob adds an id, the RunJob stages check the list at
   /// their start and return, and the last stage's completion handler removes the id and closes the
   /// backup record. A single list is shared by all runs.
   /// </summary>
   public static List<long> CancelJobList = [];

   /// <summary>
   /// Creates the folder when it is missing and returns the same path, so the call can sit inside a
   /// path expression such as Combine(CreateFolderIfNotExists(...), name).
   /// </summary>
   public string CreateFolderIfNotExists(string path)
   {
      if (!Directory.Exists(path))
         Directory.CreateDirectory(path);
      return path;
   }

   /// <summary>
   /// Plan id read by RunJob. With "2", a run of the MSSQL backup type is logged as an invalid
   /// license instead of running, archive passwords are blanked, uploads to destination type 3 are
   /// refused, and keeping days above 3 are cut to 3.
   /// </summary>
   public static string LicensePlanId { get; set; }

   /// <summary>
   /// Progress handler of the download stages: e.UserState must be the BackupObjects item being
   /// copied, and its percentage is stored together with the object's name plus the " p1suc"
   /// suffix.
   /// </summary>
   private void backgroundWorker4_ProgressChanged(
      object sender, ProgressChangedEventArgs e)
   {
      var backupObj = (BackupObjects)e.UserState;
      BackupsContentHandler.UpdateBackupObjectsProgressPercentage(backupObj.ObjectId, backupObj.ClientKey,
         e.ProgressPercentage, backupObj.ObjectName + " p1suc");
   }

   /// <summary>
   /// Progress handler of the compression stage. e.UserState is a five-slot array: [0] the write
   /// switch, [1] the id of the log entry to update, [2] the backup id, [3] the client key and [4]
   /// the JSON message. The %biprogress placeholder in [4] becomes the percentage, so 37 gives
   /// "37%", and the entry is rewritten only when [0] is true.
   /// </summary>
   private void backgroundWorker5_ProgressChanged(
      object sender, ProgressChangedEventArgs e)
   {
      var progressarray = (object[])e.UserState;
      var message = progressarray[4].ToString();

      var WriteSwitch = (bool)progressarray[0];
      message = message.Replace("%biprogress", e.ProgressPercentage.ToString() + "%");
      if (WriteSwitch)
         BackupsContentHandler.UpdateBackupLog((bool)progressarray[0], (long)progressarray[1], (long)progressarray[2],
            (string)progressarray[3], message);
   }

   /// <summary>
   /// Same handling as backgroundWorker5_ProgressChanged, wired to the upload stage, whose FTP and
   /// file-system branches fill the same five-slot array.
   /// </summary>
   private void backgroundWorker4_UploadProgressChanged(
      object sender, ProgressChangedEventArgs e)
   {
      var progressarray = (object[])e.UserState;
      var message = progressarray[4].ToString();

      var WriteSwitch = (bool)progressarray[0];
      message = message.Replace("%biprogress", e.ProgressPercentage.ToString() + "%");
      if (WriteSwitch)
         BackupsContentHandler.UpdateBackupLog((bool)progressarray[0], (long)progressarray[1], (long)progressarray[2],
            (string)progressarray[3], message);
   }

   /// <summary>
   /// Progress handler of the extract stage; UserState is the RestoreList item, and its current
   /// Message is written with the reported percentage.
   /// </summary>
   private void backgroundWorker3_ProgressChanged(
      object sender, ProgressChangedEventArgs e)
   {
      var restoreList = (RestoreList)e.UserState;
      BackupsContentHandler.UpdateBackupObjectsProgressPercentage(restoreList.ObjectId, restoreList.ClientKey,
         e.ProgressPercentage, restoreList.Message);
   }

   /// <summary>
   /// Progress handler of the database restore stage, which stores the item's Message; worker 2
   /// only ever reports 100.
   /// </summary>
   private void backgroundWorker2_ProgressChanged(
      object sender, ProgressChangedEventArgs e)
   {
      var restoreList = (RestoreList)e.UserState;
      BackupsContentHandler.UpdateBackupObjectsProgressPercentage(restoreList.ObjectId, restoreList.ClientKey,
         e.ProgressPercentage, restoreList.Message);
   }

   /// <summary>
   /// Restores backup objects in three chained stages. Worker 4 copies each archive into
   /// TempFolder\downloads, worker 3 extracts it, and worker 2 restores the databases and then
   /// cleans up. Each stage reads what the one before filled in, so they must run in this order. An
   /// object that fails a stage is reported with an "Error:" message and drops out of the later
   /// stages.
   /// </summary>
   public void BackupRestore(Defs.Job.Job jobinfo, JobCredentialsInfo jobCredentialsInfo, int ClientJobId,
      long JobId, long BackupId, List<BackupObjects> BackupObjects)
   {
      // Only the extraction thread uses this priority. "Idle" maps to Lowest and "High" to
      // Highest; any other text, null included, falls back to Normal.
      var jThreadPriority = ThreadPriority.Normal;
      switch (jobinfo.Priority)
      {
         case "Idle":
            jThreadPriority = ThreadPriority.Lowest;
            break;
         case "BelowNormal":
            jThreadPriority = ThreadPriority.BelowNormal;
            break;
         case "Normal":
            jThreadPriority = ThreadPriority.Normal;
            break;
         case "AboveNormal":
            jThreadPriority = ThreadPriority.AboveNormal;
            break;
         case "High":
            jThreadPriority = ThreadPriority.Highest;
            break;
         default:
            jThreadPriority = ThreadPriority.Normal;
            break;
      }

      var zPassword = jobinfo.ECPassword;

      // Points the 7-Zip wrapper at the native library beside the executable, in the x64 or x86
      // folder by process bitness; for example, a base directory "C:\App\" gives
      // "C:\App\x64\7z.dll" in a 64-bit process. It must be set before the first extractor is
      // created.
      SevenZipCompressor.SetLibraryPath(Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
         Environment.Is64BitProcess ? "x64" : "x86", "7z.dll"));

      // The working folders come from the stored WorkingDir setting; the download, extract and
      // restore steps below all use their TempFolder and BackupFolder.
      var computerInfo = SettingsStorage.ReadSettings();
      var workingFolder = UserWorkingFolders.GetWorkingFolders(jobCredentialsInfo, computerInfo.WorkingDir);

      // A database object comes with its chain: the same database's objects in the backups that
      // RestoreUtility lists for it (full, differential, logs, in that order).
      BackupObjects = BackupObjects.SelectMany(o => o.ObjectType != 1 ? new[] { o } : new RestoreUtility()
         .GetBackupsForRestore(o.ObjectId, o.ClientKey).SelectMany(b => BackupsContentHandler.GetBackupObjects(
            b.GetProperty("backupId").GetInt64(), o.ClientKey).Deserialize<List<BackupObjects>>(JsonSerializerOptions.Web))
         .Where(c => c.ObjectName == o.ObjectName)).DistinctBy(c => c.ObjectId).ToList();

      // Filled only in worker 4's completion handler, from the downloads that succeeded; the
      // extract and restore stages then work on these items and write their results back into
      // them.
      var restoreList = new List<RestoreList>();
      var backgroundWorker4 = new BackgroundWorker();
      backgroundWorker4.WorkerReportsProgress = true;
      backgroundWorker4.ProgressChanged += backgroundWorker4_ProgressChanged;
      backgroundWorker4.DoWork += (sender1, args4) =>
      {
         // Gets one object[] per archive that reached the local disk: ObjectId, ClientKey, 100 and
         // the local path with " p4suc" appended. Failed objects are reported at once and never
         // added.
         var idownal = new ArrayList();
         try
         {
            // Objects of destination types 2 and 3 are fetched over FTP, and type 1 is copied as a
            // file; an object of any other type is neither downloaded nor reported.
            foreach (var item in BackupObjects)
            {
               //destination type ftp
               if (item.DestinationType == 2 || item.DestinationType == 3)
               {
                  // FTP and file-system destinations both keep their settings as JSON in the
                  // TestFtp shape; a null DestinationId is looked up as 0.
                  var destinationinfodb =
                     new DestinationDatabaseHandler().GetDestinationInfo(item.DestinationId.GetValueOrDefault());
                  var ftpconnectiondata =
                     JsonConvert.DeserializeObject<TestFtp>(destinationinfodb.DestinationSettings);
                  var ftpconnection = new FtpConnection();
                  // The stored password is encrypted and is decrypted only to open this
                  // connection.
                  var ftpClient = ftpconnection.CreateFtp(ftpconnectiondata.Host, ftpconnectiondata.Port,
                     ftpconnectiondata.UserName, CryptographyExt.DecryptString(ftpconnectiondata.Password, true),
                     ftpconnectiondata.SslMode, ftpconnectiondata.ConnectionMode);
                  try
                  {
                     var ftpprogress = new Progress<double>(x =>
                     {
                        try
                        {
                           if ((int)x <= 98)
                              backgroundWorker4.ReportProgress((int)x, item);
                        }
                        catch (Exception ex)
                        {
                        }
                     });
                     // The local name is the last segment of the remote path, so two objects whose
                     // files share a name end up in one local file. Overwrite replaces the older
                     // file, and Retry has FluentFTP download again when its verification fails.
                     var downloadFileName = new FileInfo(item.SFiles).Name;
                     ftpClient.DownloadFile(
                        Combine(CreateFolderIfNotExists(Combine(workingFolder.TempFolder, "downloads")),
                           downloadFileName), item.SFiles, FtpLocalExists.Overwrite, FtpVerify.Retry, null);

                     idownal.Add(new object[]
                     {
                        item.ObjectId, item.ClientKey, 100,
                        Combine(Combine(workingFolder.TempFolder, "downloads"), downloadFileName) + " p4suc"
                     });
                  }
                  catch (Exception ex)
                  {
                     // A failure is written at 100 percent with an "Error:" prefix, and the loop
                     // goes on with the next object.
                     BackupsContentHandler.UpdateBackupObjectsProgressPercentage(item.ObjectId, item.ClientKey, 100,
                        "Error:" + ex.Message);
                  }
                  finally
                  {
                     // The FTP session is closed whether or not the download worked; an error
                     // while disconnecting is caught, so the remaining objects are still
                     // processed.
                     if (ftpconnection.IsConnected())
                        try
                        {
                           ftpconnection.Disconnect();
                        }
                        catch (Exception ex)
                        {
                           args4.Result = ex;
                        }
                  }
               }

               if (item.DestinationType == 1)
               {
                  // Set once a UNC share is mapped, so the finally block unmaps U: only when this
                  // item mapped it.
                  var driveExistsbool = false;
                  try
                  {
                     var fileinfo = new FileInfo(item.SFiles);
                     var sdSourceFilesPath = fileinfo.FullName;
                     var destinationinfodb =
                        new DestinationDatabaseHandler().GetDestinationInfo(item.DestinationId.GetValueOrDefault());
                     var fileSystemConnectionData =
                        JsonConvert.DeserializeObject<TestFtp>(destinationinfodb.DestinationSettings);

                     // A UNC remote folder is first mapped to drive letter U:. The overload
                     // depends on which credentials are empty: when both are empty MapDrive() is
                     // used, when only the user name is empty just the password is passed, and
                     // otherwise both are passed.
                     if (IsPathUnc(fileSystemConnectionData.RemoteFolder))
                     {
                        driveExistsbool = true;
                        var userName = fileSystemConnectionData.UserName;
                        var password = CryptographyExt.DecryptString(fileSystemConnectionData.Password, true);
                        var nwDrive = new NetworkDrive
                        {
                           Force = false,
                           Persistent = false,
                           LocalDrive = "U:",
                           PromptForCredentials = false,
                           ShareName = fileSystemConnectionData.RemoteFolder,
                           SaveCredentials = false
                        };

                        if (password == "" && userName == "")
                           nwDrive.MapDrive();
                        else if (userName == "")
                           nwDrive.MapDrive(password);
                        else
                           nwDrive.MapDrive(userName, password);

                        nwDrive = null;
                     }

                     // 1048576 bytes is 1 MiB, the size of each read and write.
                     var buffer = new byte[1048576];
                     // FileShare.None keeps other processes from opening the source file while it
                     // is being copied.
                     using (var sourceFile =
                            new FileStream(sdSourceFilesPath, FileMode.Open, FileAccess.Read, FileShare.None))
                     {
                        // The copy goes to TempFolder\downloads under the source file's own name,
                        // the same path the result entry records.
                        var downloadFileName = new FileInfo(Combine(
                           CreateFolderIfNotExists(Combine(workingFolder.TempFolder, "downloads")),
                           fileinfo.Name)).FullName;

                        var totalBytes = sourceFile.Length;
                        using (var destinationFile =
                               new FileStream(downloadFileName, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                           long totalBytesRead = 0;
                           int bytesRead;
                           while ((bytesRead = sourceFile.Read(buffer, 0, buffer.Length)) > 0)
                           {
                              totalBytesRead += bytesRead;
                              // Percentage of bytes copied so far: 3 MiB of a 10 MiB file gives
                              // 30.0, reported as 30. An empty file never enters the loop, so its
                              // zero length is never divided by and no progress is reported.
                              var percentComplete = (double)totalBytesRead * 100 / totalBytes;
                              destinationFile.Write(buffer, 0, bytesRead);
                              backgroundWorker4.ReportProgress((int)percentComplete, item);
                              // A 1 ms pause per 1 MiB chunk, which adds about 100 ms to a 100 MiB
                              // copy.
                              Thread.Sleep(1);
                           }

                           // The result entry is added only after the whole file has been copied.
                           idownal.Add(new object[]
                           {
                              item.ObjectId, item.ClientKey, 100,
                              Combine(Combine(workingFolder.TempFolder, "downloads"), fileinfo.Name) + " p4suc"
                           });

                           destinationFile.Close();
                        }

                        sourceFile.Close();
                     }
                  }
                  catch (Exception ex)
                  {
                     BackupsContentHandler.UpdateBackupObjectsProgressPercentage(item.ObjectId, item.ClientKey, 100,
                        "Error:" + ex.Message);
                  }
                  finally
                  {
                     // Removes the U: mapping made for this item, also when the copy failed.
                     if (driveExistsbool)
                     {
                        var nwDrive = new NetworkDrive { LocalDrive = "U:" };
                        nwDrive.UnMapDrive();
                     }
                  }
               }
            }
         }
         catch (Exception ex)
         {
         }

         // The list becomes the stage result that the completion handler reads to build the
         // restore list.
         args4.Result = idownal;
      };

      backgroundWorker4.RunWorkerCompleted += (sender4, args4) =>
      {
         // Each downloaded archive (its local path, without " p4suc") goes on with its object's facts.
         foreach (object[] d in (ArrayList)args4.Result)
         {
            // Finds the object the entry came from; the ids were taken from BackupObjects, so the
            // lookup finds one.
            var o = BackupObjects.First(m => m.ObjectId == (long)d[0]);
            // Strips the status suffix to get the local path back, so "C:\w\downloads\db1.7z
            // p4suc" becomes "C:\w\downloads\db1.7z". A null ObjectType or SqlBackupType becomes
            // 0, and an ArchiveType of 0 matches neither extraction branch.
            var file = ((string)d[3])[..^" p4suc".Length];
            restoreList.Add(new RestoreList { FullFileName = file, ArchiveName = Path.GetFileName(file), ObjectName = o.ObjectName,
               RestorePath = o.RestorePath, ArchiveType = o.ObjectType ?? 0, SqlBackupType = o.SqlBackupType ?? 0,
               ObjectId = o.ObjectId, ClientKey = o.ClientKey });
         }

         //Background worker3 extract archive
         var backgroundWorker3 = new BackgroundWorker();
         backgroundWorker3.WorkerReportsProgress = true;
         backgroundWorker3.ProgressChanged += backgroundWorker3_ProgressChanged;
         backgroundWorker3.DoWork += (sender1, args3) =>
         {
            try
            {
               // Extraction runs at the job's priority on this worker thread, which is set back to
               // Normal after the loop.
               Thread.CurrentThread.Priority = jThreadPriority;
               foreach (var item in restoreList)
               {
                  // Reports 98 for each item before its extraction begins.
                  backgroundWorker3.ReportProgress(98, item);
                  try
                  {
                     item.Message = item.ObjectName + " p2suc"; //Extract waiting

                     // Encrypted jobs open the archive with the job's ECPassword; the two branches
                     // differ only in this and in the progress value sent for folder archives.
                     if (jobinfo.EncryptionConfig)
                     {
                        using (var tmp = new SevenZipExtractor(item.FullFileName, jobinfo.ECPassword))
                        {
                           // Folder archive (type 2): everything is extracted into the original
                           // RestorePath. The first entry's name becomes FinalArchiveName, and
                           // while it is empty the read is repeated after 10 s, with at most three
                           // reads and two waits: empty, empty, then the third read ends the loop
                           // whatever it gives.
                           if (item.ArchiveType == 2)
                           {
                              tmp.ExtractArchive(item.RestorePath);
                              var count = 0;
                              while (count++ < 3)
                              {
                                 item.FinalArchiveName = tmp.ArchiveFileData.FirstOrDefault().FileName;
                                 if (!string.IsNullOrEmpty(item.FinalArchiveName) || count == 3)
                                    break;
                                 Thread.Sleep(10000);
                              }

                              backgroundWorker3.ReportProgress(99, item); //Extract completed
                           }

                           // Database archive (type 1): the entry read is the archive name with
                           // .bak in place of its extension, so "sales_full.7z" gives
                           // "sales_full.bak", which matches how RunJob names a .bak file and its
                           // archive. The entry is written into BackupFolder.
                           if (item.ArchiveType == 1)
                           {
                              var fileinfo = new FileInfo(item.ArchiveName);
                              using (var fileStream =
                                     File.OpenWrite(Combine(workingFolder.BackupFolder,
                                        Path.GetFileNameWithoutExtension(fileinfo.Name) + ".bak")))
                              {
                                 var count = 0;
                                 while (count++ < 3)
                                 {
                                    tmp.ExtractFile(Path.GetFileNameWithoutExtension(fileinfo.Name) + ".bak",
                                       fileStream);
                                    // Retries while nothing was written to the stream. On the third
                                    // attempt the loop exits whatever the length.
                                    if (fileStream.Length > 0 || count == 3)
                                       break;
                                    Thread.Sleep(10000);
                                 }

                                 // The full path of the written .bak becomes FinalArchiveName,
                                 // which the restore stage hands to the database restore and the
                                 // cleanup later deletes.
                                 item.FinalArchiveName = fileStream.Name;
                              }

                              backgroundWorker3.ReportProgress(99, item); //Extract completed
                           }
                        }
                     }
                     else
                     {
                        using (var tmp = new SevenZipExtractor(item.FullFileName))
                        {
                           if (item.ArchiveType == 2)
                           {
                              tmp.ExtractArchive(item.RestorePath);
                              var count = 0;
                              while (count++ < 3)
                              {
                                 item.FinalArchiveName = tmp.ArchiveFileData.FirstOrDefault().FileName;
                                 if (!string.IsNullOrEmpty(item.FinalArchiveName) || count == 3)
                                    break;
                                 Thread.Sleep(10000);
                              }

                              // In the unencrypted folder branch the reported value is random:
                              // rint(45, 60) gives 45 to 59, because Random.Next excludes its
                              // upper bound.
                              backgroundWorker3.ReportProgress(rint(45, 60), item); //Extract completed
                           }

                           if (item.ArchiveType == 1)
                           {
                              var fileinfo = new FileInfo(item.ArchiveName);
                              using (var fileStream =
                                     File.OpenWrite(Combine(workingFolder.BackupFolder,
                                        Path.GetFileNameWithoutExtension(fileinfo.Name) + ".bak")))
                              {
                                 var count = 0;
                                 while (count++ < 3)
                                 {
                                    tmp.ExtractFile(Path.GetFileNameWithoutExtension(fileinfo.Name) + ".bak",
                                       fileStream);
                                    if (fileStream.Length > 0 || count == 3)
                                       break;
                                    Thread.Sleep(10000);
                                 }

                                 item.FinalArchiveName = fileStream.Name;
                              }

                              backgroundWorker3.ReportProgress(99, item); //Extract completed
                           }
                        }
                     }
                  }
                  catch (Exception ex)
                  {
                     // The "Error:" message is also kept on the item, so the cleanup can pass it
                     // to every item of the same name. If FinalArchiveName was not set, the whole
                     // name is left out of the restore.
                     BackupsContentHandler.UpdateBackupObjectsProgressPercentage(item.ObjectId, item.ClientKey, 100,
                        item.Message = "Error:" + ex.Message);
                  }
               }

               Thread.CurrentThread.Priority = ThreadPriority.Normal;
            }
            catch (Exception ex)
            {
            }
         };

         backgroundWorker3.RunWorkerCompleted += (sender3, args3) =>
         {
            //Background worker2 restore to database
            var backgroundWorker2 = new BackgroundWorker();
            backgroundWorker2.WorkerReportsProgress = true;
            backgroundWorker2.ProgressChanged += backgroundWorker2_ProgressChanged;
            backgroundWorker2.DoWork += (sender1, args2) =>
            {
               // One entry per database or folder name, each carrying all of its backup points.
               var realrestoreList = new List<RestoreList>();
               // Groups the extracted items by database name. The item with the highest ObjectId
               // represents the group, and all items in the group become its backup points, so
               // that a full backup and its follow-ups are restored together in one call. A name
               // with an archive that did not extract is not restored.
               foreach (var item in restoreList.GroupBy(m => m.ObjectName).Where(g => g.All(m => m.FinalArchiveName != null))
                           .Select(g => new { ObjectName = g.Key }).ToList())
               {
                  // Example: items of one name with ObjectIds 10 (full), 11 (differential) and 12
                  // (log) give d = item 12, whose Objects hold three points in restoreList order,
                  // which follows the order of the downloads. Every point gets the current time as
                  // BackupAt, and SqlBackupType is narrowed to a byte before the enum cast.
                  RestoreList d = restoreList.Where(m => m.ObjectName == item.ObjectName).OrderByDescending(m => m.ObjectId)
                     .FirstOrDefault();
                  d.Objects = restoreList.Where(m => m.ObjectName == item.ObjectName).Select(m => new BackupPoint
                  {
                     BackupAt = DateTime.UtcNow,
                     BackupFile = new FileInfo(m.FinalArchiveName),
                     BackupType = new DbSqlBackupType { BackupType = (SqlBackupType)(byte)m.SqlBackupType }
                  }).ToList();
                  realrestoreList.Add(d);
               }

               try
               {
                  foreach (var item in realrestoreList)
                     try
                     {
                        item.Message = item.ObjectName + " p3suc"; //Extract completed

                        // A database name is restored once, with all of its points in one call; a
                        // failure is caught per name, so the other names still go on.
                        if (item.ArchiveType == 1)
                        {
                           SqlServerHelper.RestoreDatabase(jobCredentialsInfo, item.ObjectName, true,
                              item.Objects.ToArray(), default);
                           backgroundWorker2.ReportProgress(100, item); //Extract completed
                        }

                        // Folder archives were already written to their RestorePath during
                        // extraction, so only the final progress is reported.
                        if (item.ArchiveType == 2) backgroundWorker2.ReportProgress(100, item); //Extract completed
                     }
                     catch (Exception ex)
                     {
                        BackupsContentHandler.UpdateBackupObjectsProgressPercentage(item.ObjectId, item.ClientKey,
                           100, item.Message = "Error:" + ex.Message);
                     }
               }
               catch (Exception ex)
               {
               }
            };

            backgroundWorker2.RunWorkerCompleted += (sender2, args2) =>
            {
               // Runs for every item, including failed ones, which (with the rest of their name) keep
               // the error. It deletes both the extracted file and the downloaded archive.
               foreach (var restoreitem in restoreList)
               {
                  // The first "Error:" message among items of the same name wins, so if "db1" has
                  // items that are ok, failed and ok, all three show the failure. When there is no
                  // error, each item shows its name plus " p3suc".
                  restoreitem.Message = restoreList.FirstOrDefault(m => m.ObjectName == restoreitem.ObjectName
                     && m.Message?.StartsWith("Error:") == true)?.Message ?? restoreitem.ObjectName + " p3suc";
                  BackupsContentHandler.UpdateBackupObjectsProgressPercentage(restoreitem.ObjectId, restoreitem.ClientKey, 100,
                     restoreitem.Message);
                  try
                  {
                     // Both the extracted file and the downloaded archive are removed; a delete
                     // failure is ignored, so the remaining items are still reported.
                     if (File.Exists(restoreitem.FinalArchiveName))
                        File.Delete(restoreitem.FinalArchiveName);
                     if (File.Exists(restoreitem.FullFileName))
                        File.Delete(restoreitem.FullFileName);
                  }
                  catch (Exception ex)
                  {
                  }
               } //Extract completed
            };
            backgroundWorker2.RunWorkerAsync();
         };
         backgroundWorker3.RunWorkerAsync();
      };

      // Only the download stage is started here; the others start from completion handlers, so the
      // method returns before any file has been fetched.
      backgroundWorker4.RunWorkerAsync();
   }

   /// <summary>
   /// Downloads the given objects into TempFolder\downloads with the same FTP and file-system steps
   /// as BackupRestore's first stage, then marks each fetched object at 100 percent with its local
   /// path. No extraction or restore follows.
   /// </summary>
   public void BackupDownlod(Defs.Job.Job jobinfo, JobCredentialsInfo jobCredentialsInfo, int ClientJobId,
      long JobId, long BackupId, List<BackupObjects> BackupObjects)
   {
      var computerInfo = SettingsStorage.ReadSettings();
      var workingFolder = UserWorkingFolders.GetWorkingFolders(jobCredentialsInfo, computerInfo.WorkingDir);

      // Declared outside the worker and filled by it; each success adds ObjectId, ClientKey, 100
      // and the local path plus " p4suc".
      var idownal = new ArrayList();
      var backgroundWorker4 = new BackgroundWorker();
      backgroundWorker4.WorkerReportsProgress = true;
      backgroundWorker4.ProgressChanged += backgroundWorker4_ProgressChanged;
      backgroundWorker4.DoWork += (sender1, args4) =>
      {
         try
         {
            foreach (var item in BackupObjects)
            {
               //destination type ftp
               if (item.DestinationType == 2 || item.DestinationType == 3)
               {
                  // The destination is looked up again for every object, even when several objects
                  // share it.
                  var destinationinfodb =
                     new DestinationDatabaseHandler().GetDestinationInfo(item.DestinationId.GetValueOrDefault());
                  var ftpconnectiondata =
                     JsonConvert.DeserializeObject<TestFtp>(destinationinfodb.DestinationSettings);
                  var ftpconnection = new FtpConnection();
                  var ftpClient = ftpconnection.CreateFtp(ftpconnectiondata.Host, ftpconnectiondata.Port,
                     ftpconnectiondata.UserName, CryptographyExt.DecryptString(ftpconnectiondata.Password, true),
                     ftpconnectiondata.SslMode, ftpconnectiondata.ConnectionMode);

                  try
                  {
                     var ftpprogress = new Progress<double>(x =>
                     {
                        try
                        {
                           backgroundWorker4.ReportProgress((int)x, item);
                        }
                        catch (Exception ex)
                        {
                        }
                     });
                     // The file is saved under the last segment of the remote path and replaces
                     // any local file of that name.
                     var downloadFileName = new FileInfo(item.SFiles).Name;
                     ftpClient.DownloadFile(
                        Combine(CreateFolderIfNotExists(Combine(workingFolder.TempFolder, "downloads")),
                           downloadFileName), item.SFiles, FtpLocalExists.Overwrite, FtpVerify.Retry, null);

                     idownal.Add(new object[]
                     {
                        item.ObjectId, item.ClientKey, 100,
                        Combine(Combine(workingFolder.TempFolder, "downloads"), downloadFileName) + " p4suc"
                     });
                  }
                  catch (Exception ex)
                  {
                     // A failed object gets its "Error:" message here and no entry in the list, so
                     // the completion handler does not overwrite the message.
                     BackupsContentHandler.UpdateBackupObjectsProgressPercentage(item.ObjectId, item.ClientKey, 100,
                        "Error:" + ex.Message);
                  }
                  finally
                  {
                     if (ftpconnection.IsConnected())
                        try
                        {
                           ftpconnection.Disconnect();
                        }
                        catch (Exception ex)
                        {
                           args4.Result = ex;
                        }
                  }
               }

               if (item.DestinationType == 1)
               {
                  // Marks that U: was mapped for this object, so the finally block removes exactly
                  // that mapping.
                  var driveExistsbool = false;
                  try
                  {
                     var fileinfo = new FileInfo(item.SFiles);
                     var sdSourceFilesPath = fileinfo.FullName;
                     var destinationinfodb =
                        new DestinationDatabaseHandler().GetDestinationInfo(item.DestinationId.GetValueOrDefault());
                     var fileSystemConnectionData =
                        JsonConvert.DeserializeObject<TestFtp>(destinationinfodb.DestinationSettings);

                     if (IsPathUnc(fileSystemConnectionData.RemoteFolder))
                     {
                        driveExistsbool = true;
                        var userName = fileSystemConnectionData.UserName;
                        var password = CryptographyExt.DecryptString(fileSystemConnectionData.Password, true);
                        var nwDrive = new NetworkDrive
                        {
                           Force = false,
                           Persistent = false,
                           LocalDrive = "U:",
                           PromptForCredentials = false,
                           ShareName = fileSystemConnectionData.RemoteFolder,
                           SaveCredentials = false
                        };

                        if (password == "" && userName == "")
                           nwDrive.MapDrive();
                        else if (userName == "")
                           nwDrive.MapDrive(password);
                        else
                           nwDrive.MapDrive(userName, password);

                        nwDrive = null;
                     }

                     // Same 1 MiB chunked copy as in BackupRestore, reporting the copied
                     // percentage for each chunk.
                     var buffer = new byte[1048576];
                     using (var sourceFile =
                            new FileStream(sdSourceFilesPath, FileMode.Open, FileAccess.Read, FileShare.None))
                     {
                        var downloadFileName = new FileInfo(Combine(
                           CreateFolderIfNotExists(Combine(workingFolder.TempFolder, "downloads")),
                           fileinfo.Name)).FullName;

                        var totalBytes = sourceFile.Length;
                        using (var destinationFile =
                               new FileStream(downloadFileName, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                           long totalBytesRead = 0;
                           int bytesRead;
                           while ((bytesRead = sourceFile.Read(buffer, 0, buffer.Length)) > 0)
                           {
                              totalBytesRead += bytesRead;
                              var percentComplete = (double)totalBytesRead * 100 / totalBytes;
                              destinationFile.Write(buffer, 0, bytesRead);
                              backgroundWorker4.ReportProgress((int)percentComplete, item);
                              Thread.Sleep(1);
                           }

                           // Added only after the last chunk was written, so a copy that throws
                           // midway leaves no entry.
                           idownal.Add(new object[]
                           {
                              item.ObjectId, item.ClientKey, 100,
                              Combine(Combine(workingFolder.TempFolder, "downloads"), fileinfo.Name) + " p4suc"
                           });

                           destinationFile.Close();
                        }

                        sourceFile.Close();
                     }
                  }
                  catch (Exception ex)
                  {
                     BackupsContentHandler.UpdateBackupObjectsProgressPercentage(item.ObjectId, item.ClientKey, 100,
                        "Error:" + ex.Message);
                  }
                  finally
                  {
                     if (driveExistsbool)
                     {
                        var nwDrive = new NetworkDrive { LocalDrive = "U:" };
                        nwDrive.UnMapDrive();
                     }
                  }
               }
            }
         }
         catch (Exception ex)
         {
         }

         // Stored as the stage result for the completion handler.
         args4.Result = idownal;
      };
      backgroundWorker4.RunWorkerCompleted += (sender4, args4) =>
      {
         // Holds only the successful downloads; each one sets its object's message to the local
         // file path plus " p4suc", so the stored message shows where the file was saved.
         var resulterrors = (ArrayList)args4.Result;
         if (resulterrors != null)
            foreach (object[] item in resulterrors)
               BackupsContentHandler.UpdateBackupObjectsProgressPercentage((long)item[0], (string)item[1],
                  (int)item[2], (string)item[3]);

         //jobContinue
         var jobContinue = new BackgroundWorker();
         jobContinue.DoWork += (sender1, args3) => { };
         jobContinue.RunWorkerCompleted += (sender3, args3) =>
         {
            var backgroundWorker2 = new BackgroundWorker();
            backgroundWorker2.DoWork += (sender1, args2) => { };
            backgroundWorker2.RunWorkerCompleted += (sender2, args2) => { };

            backgroundWorker2.RunWorkerAsync();
         };
         jobContinue.RunWorkerAsync();
      };

      backgroundWorker4.RunWorkerAsync();
   }

   /// <summary>
   /// Only DestinationType 3 is handled here. The FTP settings come from GetBSAccount for the user
   /// instead of a stored destination, and files land in WorkingDir\WelviNiaStorage.
   /// </summary>
   public void BackupDownlodStorage(long ObjectId, string UserId, string ClientKey, List<BackupObjects> BackupObjects)
   {
      var computerInfo = SettingsStorage.ReadSettings();
      // Files go under WorkingDir, or under the temp path when WorkingDir is null or empty, in the
      // subfolder named in the download path below.
      var workingFolder = string.IsNullOrEmpty(computerInfo.WorkingDir)
         ? UserWorkingFolders.GetTempFolder().GetTempPath()
         : computerInfo.WorkingDir;

      var idownal = new ArrayList();
      var backgroundWorker4 = new BackgroundWorker();
      backgroundWorker4.WorkerReportsProgress = true;
      backgroundWorker4.ProgressChanged += backgroundWorker4_ProgressChanged;
      backgroundWorker4.DoWork += (sender1, args4) =>
      {
         try
         {
            // Only destination type 3 objects are downloaded; other objects are skipped without a
            // report.
            foreach (var item in BackupObjects)
               //destination type ftp
               if (item.DestinationType == 3)
               {
                  // The FTP settings are fetched for every object, as JSON from GetBSAccount for
                  // UserId, instead of from a stored destination.
                  var ftpconnectiondata =
                     JsonConvert.DeserializeObject<TestFtp>(BackupsContentHandler.GetBSAccount(UserId));
                  var ftpconnection = new FtpConnection();
                  var ftpClient = ftpconnection.CreateFtp(ftpconnectiondata.Host, ftpconnectiondata.Port,
                     ftpconnectiondata.UserName, CryptographyExt.DecryptString(ftpconnectiondata.Password, true),
                     ftpconnectiondata.SslMode, ftpconnectiondata.ConnectionMode);
                  try
                  {
                     var ftpprogress = new Progress<double>(x =>
                     {
                        try
                        {
                           backgroundWorker4.ReportProgress((int)x, item);
                        }
                        catch (Exception ex)
                        {
                        }
                     });
                     var downloadFileName = new FileInfo(item.SFiles).Name;
                     // Overwrite replaces a local file of the same name; the entry recorded next
                     // uses the same path.
                     ftpClient.DownloadFile(Combine(Combine(workingFolder, "WelviNiaStorage"), downloadFileName),
                        item.SFiles, FtpLocalExists.Overwrite, FtpVerify.Retry, null);

                     idownal.Add(new object[]
                     {
                        item.ObjectId, item.ClientKey, 100,
                        Combine(Combine(workingFolder, "WelviNiaStorage"), downloadFileName) + " p4suc"
                     });
                  }
                  catch (Exception ex)
                  {
                     // A failure is written with the "Error:" prefix, and the object gets no list
                     // entry.
                     BackupsContentHandler.UpdateBackupObjectsProgressPercentage(item.ObjectId, item.ClientKey, 100,
                        "Error:" + ex.Message);
                  }
                  finally
                  {
                     if (ftpconnection.IsConnected())
                        try
                        {
                           ftpconnection.Disconnect();
                        }
                        catch (Exception ex)
                        {
                           args4.Result = ex;
                        }
                  }
               }
         }
         catch (Exception ex)
         {
         }

         args4.Result = idownal;
      };
      backgroundWorker4.RunWorkerCompleted += (sender4, args4) =>
      {
         var resulterrors = (ArrayList)args4.Result;
         // Writes 100 percent and the local path plus " p4suc" for each downloaded object.
         if (resulterrors != null)
            foreach (object[] item in resulterrors)
               BackupsContentHandler.UpdateBackupObjectsProgressPercentage((long)item[0], (string)item[1],
                  (int)item[2], (string)item[3]);
      };

      backgroundWorker4.RunWorkerAsync();
   }

   /// <summary>
   /// Deletes the remote archive of each destination type 3 object over FTP, using the account
   /// settings from GetBSAccount, and removes the object's record when the file is gone. Each
   /// result is an array whose fifth slot holds the error text, which is "" on success.
   /// </summary>
   public void BackupDeleteStorage(long ObjectId, string UserId, string ClientKey, List<BackupObjects> BackupObjects)
   {
      var computerInfo = SettingsStorage.ReadSettings();
      var workingFolder = !string.IsNullOrEmpty(computerInfo.WorkingDir) ? computerInfo.WorkingDir :
         UserWorkingFolders.GetTempFolder().GetTempPath();

      var idownal = new ArrayList();
      var backgroundWorker4 = new BackgroundWorker();
      backgroundWorker4.WorkerReportsProgress = true;
      backgroundWorker4.ProgressChanged += backgroundWorker4_ProgressChanged;
      backgroundWorker4.DoWork += (sender1, args4) =>
      {
         try
         {
            foreach (var item in BackupObjects)
               //destination type ftp
               if (item.DestinationType == 3)
               {
                  // The account settings are fetched again for each object, and a new connection
                  // is opened and closed for each one.
                  var ftpconnectiondata =
                     JsonConvert.DeserializeObject<TestFtp>(BackupsContentHandler.GetBSAccount(UserId));
                  var ftpconnection = new FtpConnection();
                  var ftpClient = ftpconnection.CreateFtp(ftpconnectiondata.Host, ftpconnectiondata.Port,
                     ftpconnectiondata.UserName, CryptographyExt.DecryptString(ftpconnectiondata.Password, true),
                     ftpconnectiondata.SslMode, ftpconnectiondata.ConnectionMode);

                  try
                  {
                     var downloadFileName = new FileInfo(item.SFiles).Name;
                     ftpClient.DeleteFile(item.SFiles);
                     // The fifth slot is empty on success; the completion handler uses it to
                     // decide whether the record is deleted.
                     idownal.Add(new object[] { item.ObjectId, item.ClientKey, 100, downloadFileName + " p5suc", "" });
                     // The message here holds the full remote path, while the completion handler
                     // later writes only the file name with the same suffix.
                     BackupsContentHandler.UpdateBackupObjectsProgressPercentage(item.ObjectId, item.ClientKey, 100,
                        item.SFiles + " p5suc");
                  }
                  catch (Exception ex)
                  {
                     // On failure the entry still gets the " p5suc" name, with the exception
                     // message in its fifth slot.
                     var downloadFileName = new FileInfo(item.SFiles).Name;
                     idownal.Add(new object[]
                        { item.ObjectId, item.ClientKey, 100, downloadFileName + " p5suc", ex.Message });
                     BackupsContentHandler.UpdateBackupObjectsProgressPercentage(item.ObjectId, item.ClientKey, 100,
                        "Error:" + ex.Message);
                  }
                  finally
                  {
                     if (ftpconnection.IsConnected())
                        try
                        {
                           ftpconnection.Disconnect();
                        }
                        catch (Exception ex)
                        {
                           args4.Result = ex;
                        }
                  }
               }
         }
         catch (Exception ex)
         {
         }

         args4.Result = idownal;
      };
      backgroundWorker4.RunWorkerCompleted += (sender4, args4) =>
      {
         var resulterrors = (ArrayList)args4.Result;
         if (resulterrors != null)
            foreach (object[] item in resulterrors)
            {
               BackupsContentHandler.UpdateBackupObjectsProgressPercentage((long)item[0], (string)item[1],
                  (int)item[2], (string)item[3]);
               // The record is deleted when the remote delete worked ("") or failed with exactly
               // the message "File not found", so a record whose file is already absent is removed
               // as well; any other error keeps the record.
               if ((string)item[4] == "" || (string)item[4] == "File not found")
                  BackupsContentHandler.DeleteBackupObjects((long)item[0], (string)item[1]);
            }
      };

      backgroundWorker4.RunWorkerAsync();
   }

   /// <summary>
   /// Keeps RunningJobs free of duplicate JobIds: an insert is skipped when an entry with the same
   /// JobId exists. The removal check compares JobId but passes this instance to Remove, so the
   /// entry goes only when Remove matches this object.
   /// </summary>
   internal void AddRemoveRunningJobList(RunningJob jinfo, bool insert)
   {
      if (insert)
      {
         if (RunningJobs.Where(m => m.JobId == jinfo.JobId).FirstOrDefault() == null)
            RunningJobs.Add(jinfo);
      }
      else if (RunningJobs.Where(m => m.JobId == jinfo.JobId).FirstOrDefault() != null)
      {
         RunningJobs.Remove(jinfo);
      }
   }

   /// <summary>
   /// Entry point for one run of a job. In order, it handles the plan-2 MSSQL case, an invalid
   /// license and an already running job. Otherwise it resends stored logs, closes stale backups,
   /// and then runs either a maintenance script (JobType 1) synchronously or the four-stage backup
   /// chain. The refusing branches create a backup record when BackupId is 0 and close it at once
   /// with three log entries.
   /// </summary>
   public void RunJob(RunMode runMode, Defs.Job.Job jobinfo, JobCredentialsInfo jobCredentialsInfo,
      int ClientJobId, long JobId, long BackupId, SqlBackupType SqlBackupType, DateTimeOffset? LastRunAt, string licenseStatus)
   {
      // Only RunMode.Run sets WriteSwitch; most informational entries pass it, while Started,
      // Finished and Critical entries pass true.
      var WriteSwitch = false;
      if (runMode == RunMode.Run)
         WriteSwitch = true;

      cJobName = jobinfo.JobName;
      cBackupId = BackupId;
      cJobId = JobId;
      cClientJobId = ClientJobId;
      cClientKey = jobinfo.ClientKey;
      cLastRunAt = LastRunAt;

      var BStorageStatus = "N";

      // Record added to RunningJobs while a maintenance script or backup runs and removed at its
      // end; only its JobId is used for the already-running check.
      var RunningJobInfo = new RunningJob
      {
         ClientJobId = cClientJobId,
         BackupId = BackupId,
         ClientKey = jobinfo.ClientKey,
         JobId = JobId,
         JobName = cJobName,
         LastRunAt = cLastRunAt
      };

      //Onlyforlimit
      if (LicensePlanId == "2" && SqlBackupType == SqlBackupType.MSSQL)
      {
         // A new backup record is made only when none was passed (BackupId 0); otherwise the
         // refusal is written to the existing record.
         if (BackupId == 0)
            BackupId = BackupsContentHandler.SaveBackup(jobinfo.ClientKey, JobId, ClientJobId,
               (int)SqlBackupType);

         BackupsContentHandler.SaveBackupLog(true, BackupId, jobinfo.ClientKey,
            JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Info,
            "Started");
         BackupsContentHandler.SaveBackupLog(true, BackupId, jobinfo.ClientKey,
            JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Warning,
            "InvalidLicense");
         // After Finished, the record is closed with zero sizes and with 1 in the slot where a
         // completed backup passes its count of failed entries.
         BackupsContentHandler.SaveBackupLog(true, BackupId, jobinfo.ClientKey,
            JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Info,
            "Finished");

         //Update Backup
         BackupsContentHandler.UpdateBackup(BackupId, JobId, ClientJobId, jobinfo.ClientKey,
            (int)SqlBackupType, false, 0, 0, 0, 1, 0, 0, LastRunAt);
      }
      else
      {
         // Any licenseStatus other than exactly "runjob" blocks the run and writes the same
         // entries as the plan limit.
         if (licenseStatus != "runjob")
         {
            //Run job without licence and write log
            if (BackupId == 0)
               BackupId = BackupsContentHandler.SaveBackup(jobinfo.ClientKey, JobId, ClientJobId,
                  (int)SqlBackupType);

            BackupsContentHandler.SaveBackupLog(true, BackupId, jobinfo.ClientKey,
               JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Info,
               "Started");
            BackupsContentHandler.SaveBackupLog(true, BackupId, jobinfo.ClientKey,
               JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Warning,
               "InvalidLicense");
            BackupsContentHandler.SaveBackupLog(true, BackupId, jobinfo.ClientKey,
               JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Info,
               "Finished");

            //Update Backup
            BackupsContentHandler.UpdateBackup(BackupId, JobId, ClientJobId, jobinfo.ClientKey,
               (int)SqlBackupType, false, 0, 0, 0, 1, 0, 0, LastRunAt);
         }
         else
         {
            //already running check
            if (RunningJobs.Where(m => m.JobId == JobId).FirstOrDefault() != null)
            {
               // A job whose JobId is already in RunningJobs is not started again; the refusal is
               // logged as AlreadyRunning on this run's record.
               if (BackupId == 0)
                  BackupId = BackupsContentHandler.SaveBackup(jobinfo.ClientKey, JobId, ClientJobId,
                     (int)SqlBackupType);
               BackupsContentHandler.SaveBackupLog(true, BackupId, jobinfo.ClientKey,
                  JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Info,
                  "MaintenanceStarted");
               BackupsContentHandler.SaveBackupLog(true, BackupId, jobinfo.ClientKey,
                  JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Warning,
                  "AlreadyRunning");
               BackupsContentHandler.SaveBackupLog(true, BackupId, jobinfo.ClientKey,
                  JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Info,
                  "Finished");

               //Update Backup
               BackupsContentHandler.UpdateBackup(BackupId, JobId, ClientJobId, jobinfo.ClientKey,
                  (int)SqlBackupType, false, 0, 0, 0, 1, 0, 0, LastRunAt);
            }
            else
            {
               // Resends every locally stored log entry, and a SaveBackupLogExt result above 0
               // counts as sent. The stale-backup cleanup below runs only when every entry was
               // sent, which includes the case of no stored entries (0 == 0).
               var loglistboolcount = 0;
               var logidlist = new BackupDatabaseHandler().ListBackupLogs();
               for (var i = 0; i < logidlist.Count; i++)
                  if (BackupsContentHandler.SaveBackupLogExt(logidlist[i].BackupId, jobinfo.ClientKey,
                         logidlist[i].Messages, logidlist[i].Severity, logidlist[i].ActionType,
                         logidlist[i].BackupKey) > 0)
                     loglistboolcount++;
               if (loglistboolcount == logidlist.Count)
               {
                  // Each backup that GetBackups lists for this job, except the current one, is
                  // closed with MaintenanceStarted, ServiceStoped and Finished entries written
                  // with false as the first argument, and with an UpdateBackup that has backup
                  // type 0 and 1 failed entry.
                  var backuplist = BackupsContentHandler.GetBackups(JobId, jobinfo.ClientKey, true);
                  foreach (var backuplistitems in backuplist.EnumerateArray())
                  {
                     var loblistitem = JsonSerializer.Deserialize<BackupRunItem>(backuplistitems, JsonSerializerOptions.Web);
                     // A null item gives id 0, which is then treated like any other id that
                     // differs from the current one.
                     var backupid = loblistitem != null ? loblistitem.BackupId : 0;
                     if (backupid != BackupId)
                     {
                        var jobid = loblistitem != null ? loblistitem.JobId : 0;
                        var itemclientJobId = loblistitem != null ? loblistitem.ClientJobId : 0;
                        BackupsContentHandler.SaveBackupLog(false, backupid, jobinfo.ClientKey,
                           JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Info,
                           "MaintenanceStarted");
                        BackupsContentHandler.SaveBackupLog(false, backupid, jobinfo.ClientKey,
                           JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Warning,
                           "ServiceStoped");
                        BackupsContentHandler.SaveBackupLog(false, backupid, jobinfo.ClientKey,
                           JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Info,
                           "Finished");

                        //Update Backup
                        BackupsContentHandler.UpdateBackup(backupid, jobid, itemclientJobId,
                           jobinfo.ClientKey, 0, false, 0, 0, 0, 1, 0, 0, LastRunAt);
                     }
                  }
               }

               // JobType 1 runs the job's MaintenanceScripts against the server instead of making
               // a backup.
               if (jobinfo.JobType == 1)
               {
                  // In Debug mode nothing is done while a backup of this job is in progress;
                  // otherwise a new record replaces the BackupId that was passed in. In Run mode
                  // the given id is used as it is.
                  if (runMode == RunMode.Debug)
                  {
                     if (BackupsContentHandler.GetBackupIsInProgress(jobinfo.ClientKey, JobId)) return;

                     BackupId = BackupsContentHandler.SaveBackup(jobinfo.ClientKey, JobId, ClientJobId,
                        (int)SqlBackupType);
                  }

                  //turn on running
                  BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId, jobinfo.ClientKey,
                     JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Info,
                     "MaintenanceStarted");
                  AddRemoveRunningJobList(RunningJobInfo, true);

                  // The whole script runs as one batch, as written. The timeout is 43200 s,
                  // which is 12 hours.
                  using (var comm = SqlServerHelper.CreateSqlCommand(jobCredentialsInfo,
                            jobinfo.MaintenanceScripts, string.Empty, 43200))
                  {
                     try
                     {
                        // The connection is opened here only if it is not open yet, and it is
                        // closed in finally either way.
                        if (comm.Connection.State != ConnectionState.Open) comm.Connection.Open();
                        comm.ExecuteNonQuery();
                     }
                     catch (Exception ex)
                     {
                        // A script failure is logged as Critical and the job leaves RunningJobs.
                        // The record update and Finished entry below still run, so a failed script
                        // ends with the same update as a successful one.
                        BackupsContentHandler.SaveBackupLog(true, BackupId, jobinfo.ClientKey,
                           JsonConvert.SerializeObject(new[] { ex.Message }), (int)Enums.BackupLogSeverty.Critical,
                           "DatabaseEngineInit");
                        AddRemoveRunningJobList(RunningJobInfo, false);
                     }
                     finally
                     {
                        comm.Connection.Close();
                     }
                  }

                  // Closes the record with all sizes and counts at 0.
                  BackupsContentHandler.UpdateBackup(BackupId, JobId, ClientJobId, jobinfo.ClientKey,
                     0, false, 0, 0, 0, 0, 0, 0, LastRunAt);
                  BackupsContentHandler.SaveBackupLog(true, BackupId, jobinfo.ClientKey,
                     JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Info,
                     "Finished");

                  //turn off running
                  AddRemoveRunningJobList(RunningJobInfo, false);
               }
               else
               {
                  // Backup path. "Lowest" maps to the Low level and "Highest" to Ultra; any other
                  // text gives Normal.
                  var jThreadPriority = ThreadPriority.Normal;
                  var zCompressionLevel = CompressionLevel.Normal;
                  var zOutArchiveFormat = OutArchiveFormat.SevenZip;
                  switch (jobinfo.CompressionLevel)
                  {
                     case "None":
                        zCompressionLevel = CompressionLevel.None;
                        break;
                     case "Lowest":
                        zCompressionLevel = CompressionLevel.Low;
                        break;
                     case "Normal":
                        zCompressionLevel = CompressionLevel.Normal;
                        break;
                     case "Highest":
                        zCompressionLevel = CompressionLevel.Ultra;
                        break;
                     default:
                        zCompressionLevel = CompressionLevel.Normal;
                        break;
                  }

                  // Only "7zip" gives a .7z archive, while "zip" and any other value give .zip;
                  // the extension always matches the chosen format.
                  var zFileExtName = ".zip";
                  switch (jobinfo.ArchiveFormat)
                  {
                     case "zip":
                        zFileExtName = ".zip";
                        zOutArchiveFormat = OutArchiveFormat.Zip;
                        break;
                     case "7zip":
                        zFileExtName = ".7z";
                        zOutArchiveFormat = OutArchiveFormat.SevenZip;
                        break;
                     default:
                        zFileExtName = ".zip";
                        zOutArchiveFormat = OutArchiveFormat.Zip;
                        break;
                  }

                  // Same mapping as in BackupRestore; here it applies only to the compression
                  // thread.
                  switch (jobinfo.Priority)
                  {
                     case "Idle":
                        jThreadPriority = ThreadPriority.Lowest;
                        break;
                     case "BelowNormal":
                        jThreadPriority = ThreadPriority.BelowNormal;
                        break;
                     case "Normal":
                        jThreadPriority = ThreadPriority.Normal;
                        break;
                     case "AboveNormal":
                        jThreadPriority = ThreadPriority.AboveNormal;
                        break;
                     case "High":
                        jThreadPriority = ThreadPriority.Highest;
                        break;
                     default:
                        jThreadPriority = ThreadPriority.Normal;
                        break;
                  }

                  var zPassword = jobinfo.ECPassword;
                  // Plan 2 replaces the password with an empty string, which the encrypted
                  // compress calls then receive.
                  if (LicensePlanId == "2")
                     zPassword = "";

                  // Must be set before any SevenZipCompressor is created in the stages below.
                  SevenZipCompressor.SetLibraryPath(Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
                     Environment.Is64BitProcess ? "x64" : "x86", "7z.dll"));

                  var computerInfo = SettingsStorage.ReadSettings();
                  var workingFolder = UserWorkingFolders.GetWorkingFolders(jobCredentialsInfo, computerInfo.WorkingDir);
                  // As with maintenance, Debug mode returns early while a backup of this job is
                  // running; the new record is created with the settings' ClientKey instead of the
                  // job's.
                  if (runMode == RunMode.Debug)
                  {
                     if (BackupsContentHandler.GetBackupIsInProgress(jobinfo.ClientKey, JobId)) return;

                     BackupId = BackupsContentHandler.SaveBackup(computerInfo.ClientKey, JobId, ClientJobId,
                        (int)SqlBackupType);
                  }

                  //turn on running
                  AddRemoveRunningJobList(RunningJobInfo, true);

                  // State shared by the four stages through their closures. asize sums archive
                  // sizes and fsize sums the .bak files and source folders. BakList holds one
                  // entry per database whose connection opened, ZipList one per archive, and
                  // ObjList one per archive-and-destination result.
                  var tempFolder = workingFolder.GetTempFolder();
                  var backupFolder = workingFolder.GetBackupFolder();
                  long asize = 0;
                  long fsize = 0;
                  // Filled by DriveFreeBytes through ref each time free space is read.
                  ulong uInt64 = 0;
                  var BakList = new List<BakList>();
                  var ZipList = new List<ZipList>();
                  var ObjList = new List<ObjList>();
                  // Hold the names for the database being processed, so the catch blocks can find
                  // that database's entries and mark them failed.
                  var bakfilename = "";
                  var zipfilename = "";

                  // Stage 1: one SQL backup into a .bak file for each database.
                  var backgroundWorker4 = new BackgroundWorker(); //SqlFileZip
                  backgroundWorker4.DoWork += (sender6, args6) =>
                  {
                     // Started is written before the cancellation check, so a cancelled run still
                     // shows it.
                     BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                        JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Info,
                        "Started");
                     try
                     {
                        // A return here ends DoWork normally, so the completion handler still
                        // starts the next stage, which checks the list again.
                        if (CancelJobList.Contains(BackupId)) return;

                        // With a UNC temp folder the whole database part, free-space logging
                        // included, is skipped and BakList stays empty.
                        if (!IsPathUnc(tempFolder))
                        {
                           // Each function reads the free space when called and gives "" when
                           // DriveFreeBytes returns false.
                           Func<string> backupDriveFreeSpace = () =>
                              DriveFreeBytes(backupFolder, ref uInt64) ? GetFileLengthText(uInt64) : string.Empty;
                           Func<string> tempDriveFreeSpace = () =>
                              DriveFreeBytes(tempFolder, ref uInt64) ? GetFileLengthText(uInt64) : string.Empty;

                           BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId, computerInfo.ClientKey,
                              JsonConvert.SerializeObject(new[]
                                 { backupFolder, backupDriveFreeSpace() }),
                              (int)Enums.BackupLogSeverty.Info, "BackupDriveFreeSpace");
                           BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId, computerInfo.ClientKey,
                              JsonConvert.SerializeObject(new[]
                                 { tempFolder, tempDriveFreeSpace() }),
                              (int)Enums.BackupLogSeverty.Info, "TempDriveFreeSpace");
                           // Databases is a JSON array of database names.
                           foreach (var databaseitem in JsonConvert
                                       .DeserializeObject<List<string>>(jobinfo.Databases))
                           {
                              var currentlsn = SqlServerHelper.DatabaseLSN(jobCredentialsInfo,
                                 databaseitem.ToString());
                              var lastlsn = BackupsContentHandler.GetBackupObjectCheckPoint(jobinfo.ClientKey, JobId,
                                 databaseitem.ToString());
                              // SqlBackupType is the method parameter captured by the closures.
                              // Once one database's current LSN differs from the checkpoint stored
                              // for this job, that database and every later one is backed up as
                              // FULL, and the backup record is updated. For example, a DIFF run
                              // over db1 (unchanged), db2 (changed) and db3 makes db1 DIFF and
                              // both db2 and db3 FULL.
                              if (currentlsn != lastlsn && SqlBackupType != SqlBackupType.FULL)
                              {
                                 //FULL BackupChanged Information
                                 SqlBackupType = SqlBackupType.FULL;
                                 BackupsContentHandler.UpdateBackup(BackupId, JobId, ClientJobId,
                                    jobinfo.ClientKey, (int)SqlBackupType, true, 0, 0, 0, 0, 0, 0, LastRunAt);
                              }

                              BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId, computerInfo.ClientKey,
                                 JsonConvert.SerializeObject(new[]
                                    { databaseitem.ToString(), SqlBackupType.ToString() }),
                                 (int)Enums.BackupLogSeverty.Info, "DatabaseEngineInit");

                              // The .bak file and its archive share one base name: the slugged
                              // database name plus the time suffix and the type suffix. Only the
                              // folder (BackupFolder or temp) and the extension differ, and the
                              // restore side relies on this to find the .bak inside the archive.
                              var typeStr = SqlServerHelper.GetBackupSuffix(SqlBackupType);
                              var fileDate = SqlServerHelper.GetFileSuffix(DateTime.UtcNow);
                              var sqlBackupFileName = Path.Combine(backupFolder,
                                 $"{StringTools.ToUrlSlug(databaseitem.ToString())}{fileDate}{typeStr}{".bak"}");
                              bakfilename = Path.Combine(backupFolder,
                                 $"{StringTools.ToUrlSlug(databaseitem.ToString())}{fileDate}{typeStr}{".bak"}");
                              zipfilename = Path.Combine(tempFolder,
                                 $"{StringTools.ToUrlSlug(databaseitem.ToString())}{fileDate}{typeStr}{zFileExtName}");
                              using (var comm = SqlServerHelper.CreateBackupCommand(SqlBackupType,
                                        databaseitem.ToString(), sqlBackupFileName, jobCredentialsInfo))
                              {
                                 try
                                 {
                                    // Both list entries are added only after the connection opens,
                                    // so a database whose connection fails has no entries, and the
                                    // failure markings below find nothing to mark.
                                    if (comm.Connection.State != ConnectionState.Open)
                                       comm.Connection
                                          .Open();
                                    BakList.Add(new BakList
                                       { container = bakfilename, error = 0, ObjectName = databaseitem.ToString(), ObjectType = 1 });
                                    ZipList.Add(new ZipList { container = zipfilename, error = 0, ObjectName = databaseitem.ToString(), ObjectType = 1, SqlBackupType = (int)SqlBackupType });
                                 }
                                 catch (Exception ex)
                                 {
                                    BakList.Where(m => m.container == bakfilename).FirstOrDefault()?.error = 1;
                                    ZipList.Where(m => m.container == zipfilename).FirstOrDefault()?.error = 1;
                                    BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                                       JsonConvert.SerializeObject(new[] { ex.Message }),
                                       (int)Enums.BackupLogSeverty.Critical,
                                       "DatabaseEngineInit");
                                 }

                                 try
                                 {
                                    // Runs the backup command and waits for it to finish.
                                    SqlServerHelper.ExecuteCommandNonQueryAsyncAndWait(comm);

                                    // The LSN read right after the backup is stored on the archive
                                    // entry. A successful upload carries it into SaveBackupObjects
                                    // as LastCheckpointLsn.
                                    currentlsn = SqlServerHelper.DatabaseLSN(jobCredentialsInfo,
                                       databaseitem.ToString());
                                    ZipList.Where(m => m.container == zipfilename).FirstOrDefault().LastCheckpointLsn = currentlsn;
                                 }
                                 catch (Exception ex)
                                 {
                                    BakList.Where(m => m.container == bakfilename).FirstOrDefault()?.error = 1;
                                    ZipList.Where(m => m.container == zipfilename).FirstOrDefault()?.error = 1;
                                    BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                                       JsonConvert.SerializeObject(new[] { ex.Message }),
                                       (int)Enums.BackupLogSeverty.Critical,
                                       "DatabaseEngineInit");
                                 }
                                 finally
                                 {
                                    // Closed whether or not the backup succeeded, before the file
                                    // is verified.
                                    comm.Connection.Close();
                                 }

                                 try
                                 {
                                    // A failed verification marks the database as failed, so
                                    // compression skips it, but a .bak file that exists is still
                                    // measured and logged below.
                                    SqlServerHelper.VerifyDatabaseBak(jobCredentialsInfo, sqlBackupFileName);
                                 }
                                 catch (Exception ex)
                                 {
                                    BakList.Where(m => m.container == bakfilename).FirstOrDefault()?.error = 1;
                                    ZipList.Where(m => m.container == zipfilename).FirstOrDefault()?.error = 1;
                                    BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                                       JsonConvert.SerializeObject(new[] { ex.Message }),
                                       (int)Enums.BackupLogSeverty.Critical,
                                       "DatabaseEngineInit");
                                 }

                                 // A database whose backup failed may have no .bak; the next database goes on.
                                 if (!File.Exists(sqlBackupFileName)) continue;
                                 var bakfileinfo = new FileInfo(sqlBackupFileName);
                                 // ArchiveSize is the uncompressed .bak length; fsize sums these
                                 // lengths, and the folder sizes are added later.
                                 ZipList.Where(m => m.container == zipfilename).FirstOrDefault().ArchiveSize = bakfileinfo.Length;
                                 BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId, computerInfo.ClientKey, JsonConvert.SerializeObject(
                                    new[]
                                       { databaseitem.ToString(), bakfileinfo.Name, GetFileLengthText(bakfileinfo.Length) }),
                                    (int)Enums.BackupLogSeverty.Info, "DatabaseEngineComp");
                                 fsize += bakfileinfo.Length;
                              }
                           }
                        }
                     }
                     catch (Exception ex)
                     {
                        // Make item failed.."
                        BakList.Where(m => m.container == bakfilename).FirstOrDefault()?.error = 1;
                        ZipList.Where(m => m.container == zipfilename).FirstOrDefault()?.error = 1;
                        // An exception outside the per-database try blocks ends the database loop.
                        // The entries named by the current bakfilename and zipfilename are marked
                        // failed, and a Critical entry is written.
                        BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                           JsonConvert.SerializeObject(new[] { ex.Message }), (int)Enums.BackupLogSeverty.Critical,
                           "DatabaseEngine");
                     }
                  };

                  // Stage 2 starts once stage 1 completes: it compresses each good .bak file and
                  // then each source folder.
                  backgroundWorker4.RunWorkerCompleted += (sender6, args6) =>
                  {
                     var backgroundWorker5 = new BackgroundWorker(); //SqlZip counter 
                     backgroundWorker5.WorkerReportsProgress = true;
                     backgroundWorker5.ProgressChanged += backgroundWorker5_ProgressChanged;
                     backgroundWorker5.DoWork += (sender5, args5) =>
                     {
                        // Declared outside the loop so the catch below can mark the archive that
                        // was being made.
                        var i = 0;
                        try
                        {
                           if (CancelJobList.Contains(BackupId)) return;

                           Thread.CurrentThread.Priority = jThreadPriority;
                           // i is the entry's index in BakList, which pairs it with ZipList[i]:
                           // both lists get one entry per database, in the same order.
                           foreach (var item in BakList.Where(m => m.error == 0))
                           {
                              i = BakList.IndexOf(item);
                              // The FileInfo is created before the archive exists, and its Length
                              // is first read after compression, when FileInfo loads the file's
                              // data, so it gives the archive's final size.
                              var zipfileinfo = new FileInfo(ZipList[i].container);
                              var zipper = new SevenZipCompressor();
                              // Filled before compression starts, so the Compressing handler
                              // passes a complete array to backgroundWorker5_ProgressChanged.
                              object[] progressarray = new object[5];
                              zipper.Compressing += (sender, args) =>
                                 {
                                    backgroundWorker5.ReportProgress((int)args.PercentDone, progressarray);
                                 };
                              zipper.CompressionLevel = zCompressionLevel;
                              zipper.ArchiveFormat = zOutArchiveFormat;
                              if (!Directory.Exists(tempFolder))
                                 Directory.CreateDirectory(tempFolder);
                              if (jobinfo.EncryptionConfig)
                              {
                                 progressarray[0] = WriteSwitch;
                                 // Slot 1 holds the id that SaveBackupLog returns for this
                                 // ArchiveEngineSQLInit entry, so each progress report rewrites
                                 // that same entry instead of adding new ones.
                                 progressarray[1] = BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId,
                                    computerInfo.ClientKey, JsonConvert.SerializeObject(new[]
                                       { Path.GetFileName(ZipList[i].container), "On" }),
                                    (int)Enums.BackupLogSeverty.Info, "ArchiveEngineSQLInit");

                                 progressarray[2] = BackupId;
                                 progressarray[3] = computerInfo.ClientKey;
                                 // Message template with the %biprogress placeholder that the
                                 // progress handler replaces with the current percentage.
                                 progressarray[4] = JsonConvert.SerializeObject(
                                    new[]
                                        { Path.GetFileName(ZipList[i].container), @"<span data-progress=""%biprogress"">On</span>" });
                                 // Compresses the single .bak file (item.container) into the
                                 // archive path, protected by zPassword.
                                 zipper.CompressFilesEncrypted(ZipList[i].container, zPassword, item.container);
                              }
                              else
                              {
                                 progressarray[0] = WriteSwitch;
                                 progressarray[1] = BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId,
                                    computerInfo.ClientKey, JsonConvert.SerializeObject(new[]
                                       { Path.GetFileName(ZipList[i].container), "Off" }),
                                    (int)Enums.BackupLogSeverty.Info, "ArchiveEngineSQLInit");

                                 progressarray[2] = BackupId;
                                 progressarray[3] = computerInfo.ClientKey;
                                 progressarray[4] = JsonConvert.SerializeObject(
                                    new[]
                                        { Path.GetFileName(ZipList[i].container), @"<span data-progress=""%biprogress"">Off</span>" });
                                 zipper.CompressFiles(ZipList[i].container, item.container);
                              }

                              BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId, computerInfo.ClientKey,
                                 JsonConvert.SerializeObject(new[]
                                    {
                                       Path.GetFileName(BakList[i].container), Path.GetFileName(ZipList[i].container),
                                       GetFileLengthText(zipfileinfo.Length)
                                    }), (int)Enums.BackupLogSeverty.Info, "ArchiveEngineSQLComp");
                              // CompressedSize and asize both use the finished archive's length.
                              ZipList[i].CompressedSize = zipfileinfo.Length;
                              asize += zipfileinfo.Length;
                           }
                        }
                        catch (Exception ex)
                        {
                           // An exception ends the loop, so later databases are not compressed;
                           // ZipList[i] is marked failed, and the upload stage skips it.
                           ZipList[i].error = 1;
                           BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                              JsonConvert.SerializeObject(new[] { ex.Message }),
                              (int)Enums.BackupLogSeverty.Critical,
                              "ArchiveEngineSQL");
                        }

                        //Folders
                        var zipFilePath = "";
                        var directoryPath = "";
                        try
                        {
                           // Sources is a JSON list of folders, and each one becomes one archive
                           // named after its last folder name: "D:\data\docs" gives docs plus the
                           // time suffix plus .zip or .7z, in the temp folder.
                           foreach (var item in JsonConvert.DeserializeObject<List<string>>(jobinfo.Sources))
                           {
                              directoryPath = item;
                              var fileDate = SqlServerHelper.GetFileSuffix(DateTime.UtcNow);
                              zipFilePath = Path.Combine(tempFolder, string.Format("{0}{1}{2}",
                                 new DirectoryInfo(item).Name, fileDate, zFileExtName));
                              var zipper = new SevenZipCompressor();
                              zipper.CompressionLevel = zCompressionLevel;
                              zipper.ArchiveFormat = zOutArchiveFormat;
                              object[] progressarray = new object[5];
                              // Folder progress comes from FileCompressionStarted, which fires as
                              // each file starts, instead of from Compressing.
                              zipper.FileCompressionStarted += (sender, args) =>
                                 {
                                    backgroundWorker5.ReportProgress((int)args.PercentDone, progressarray);
                                 };
                              var directory = new DirectoryInfo(item);
                              if (!Directory.Exists(tempFolder))
                                 Directory.CreateDirectory(tempFolder);
                              if (jobinfo.EncryptionConfig)
                              {
                                 progressarray[0] = WriteSwitch;
                                 // The log shows the last path segment, ignoring a trailing
                                 // separator ("D:\data\docs\" gives "docs"), the folder's total
                                 // size, and On or Off for encryption.
                                 progressarray[1] = BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId,
                                    computerInfo.ClientKey, JsonConvert.SerializeObject(new[]
                                    {
                                       item.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
                                          .Last(), GetFileLengthText(GetFilesSize(directory)), "On"
                                    }), (int)Enums.BackupLogSeverty.Info, "ArchiveEngineFolderInit");
                                 progressarray[2] = BackupId;
                                 progressarray[3] = computerInfo.ClientKey;
                                 progressarray[4] = JsonConvert.SerializeObject(
                                    new[]
                                    {
                                       item.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
                                          .Last(), @"<span data-progress=""%biprogress"">On</span>", GetFileLengthText(GetFilesSize(directory))
                                    });

                                 // Compresses every file ("*") under the folder with recursion on,
                                 // using zPassword.
                                 zipper.CompressDirectory(item, zipFilePath, zPassword, "*", true);
                              }
                              else
                              {
                                 progressarray[0] = WriteSwitch;
                                 progressarray[1] = BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId,
                                    computerInfo.ClientKey, JsonConvert.SerializeObject(new[]
                                    {
                                       item.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
                                          .Last(), GetFileLengthText(GetFilesSize(directory)), "Off"
                                    }), (int)Enums.BackupLogSeverty.Info, "ArchiveEngineFolderInit");
                                 progressarray[2] = BackupId;
                                 progressarray[3] = computerInfo.ClientKey;
                                 progressarray[4] = JsonConvert.SerializeObject(
                                    new[]
                                    {
                                       item.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
                                          .Last(), @"<span data-progress=""%biprogress"">Off</span>", GetFileLengthText(GetFilesSize(directory))
                                    });

                                 zipper.CompressDirectory(item, zipFilePath, "", "*", true);
                              }

                              // The folder size is computed again here and added to fsize; the
                              // same size is stored as the entry's ArchiveSize.
                              fsize += GetFilesSize(directory);
                              BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId, computerInfo.ClientKey,
                                 JsonConvert.SerializeObject(new[]
                                 {
                                    item.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
                                       .Last(), Path.GetFileName(zipFilePath),
                                    GetFileLengthText(new FileInfo(zipFilePath).Length)
                                 }), (int)Enums.BackupLogSeverty.Info, "ArchiveEngineFolderComp");
                              // asize grows by the archive length. The folder's ZipList entry is
                              // appended only after its archive exists, with ObjectType 2,
                              // SqlBackupType Skip and its source path as RestorePath, which
                              // BackupRestore later extracts into.
                              asize += new FileInfo(zipFilePath).Length;

                              //additem
                              ZipList.Add(new ZipList
                              {
                                 container = zipFilePath,
                                 error = 0,
                                 ObjectName = item.Split(Path.DirectorySeparatorChar,
                                    StringSplitOptions.RemoveEmptyEntries).Last(),
                                 ObjectType = 2,
                                 RestorePath = item,
                                 SqlBackupType = (int)SqlBackupType.Skip,
                                 ArchiveSize = GetFilesSize(directory),
                                 CompressedSize = new FileInfo(zipFilePath).Length
                              });
                           }

                           //delete old bak files
                           foreach (var item in BakList.Where(m => m.error == 0))
                           {
                              // Good .bak files are deleted only after all folders have been
                              // archived; an exception while archiving a folder jumps past this
                              // loop and leaves them in BackupFolder.
                              if (File.Exists(item.container))
                                 File.Delete(item.container);
                           }
                        }
                        catch (Exception ex)
                        {
                           // A folder failure adds a failed entry of ObjectType 6 and stops the
                           // loop, so later folders are not archived; the upload stage skips this
                           // entry, but the final counts include it.
                           ZipList.Add(new ZipList
                           {
                              container = zipFilePath,
                              error = 1,
                              ObjectName = directoryPath.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Last(),
                              ObjectType = 6
                           });

                           BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                              JsonConvert.SerializeObject(new[] { ex.Message }), (int)Enums.BackupLogSeverty.Critical,
                              "ArchiveEngineFolder");
                        }

                        // The pool thread goes back to Normal, so later work on it does not inherit the job's priority.
                        Thread.CurrentThread.Priority = ThreadPriority.Normal;
                     }; //SqlZip counter 
                     // Stage 3 uploads each good archive to every destination in
                     // jobinfo.Destinations.
                     backgroundWorker5.RunWorkerCompleted += (sender5, args5) =>
                     {
                        //archive uploaded
                        var backgroundWorker4 = new BackgroundWorker(); //Upload_Archive
                        backgroundWorker4.WorkerReportsProgress = true;
                        backgroundWorker4.ProgressChanged += backgroundWorker4_UploadProgressChanged;
                        backgroundWorker4.DoWork += (sender1, args4) =>
                        {
                           try
                           {
                              if (CancelJobList.Contains(BackupId))
                                 return;

                              // Taken once, before the destination loop. Entries that fail later
                              // stay in it, and each destination branch decides what to do with
                              // them.
                              var validZipList = ZipList.Where(m => m.error == 0).ToList();
                              //Upload ftp
                              foreach (var item in JsonConvert.DeserializeObject<List<string>>(jobinfo.Destinations))
                              {
                                 // Destination settings use the TestFtp shape for both kinds, and
                                 // RemoteFolder, the credentials and Days are read from it.
                                 var destinationinfodb = new DestinationDatabaseHandler().GetDestinationInfo(item);
                                 var ftpconnectiondata = JsonConvert.DeserializeObject<TestFtp>(destinationinfodb.DestinationSettings);
                                 foreach (var ziplist in validZipList)
                                 {
                                    var zipfileinfo = new FileInfo(ziplist.container);
                                    //destination type ftp
                                    if (destinationinfodb.DestinationType == 2 || destinationinfodb.DestinationType == 3)
                                    {
                                       // Example: with destinations A and then B, a failed upload
                                       // of x.zip to FTP destination A sets its error, so at an
                                       // FTP destination B it only gets a failed ObjList record; a
                                       // file-system destination does not check the error and
                                       // still copies it.
                                       if (ziplist.error > 0)
                                       {
                                          ObjList.Add(new ObjList
                                          {
                                             DestinationType = destinationinfodb.DestinationType,
                                             ObjectName = ziplist.ObjectName,
                                             IsSuccess = false,
                                             ObjectType = ziplist.ObjectType,
                                             SFiles = CombineUri(ftpconnectiondata.RemoteFolder, zipfileinfo.Name),
                                             DestinationId = destinationinfodb.DestinationId,
                                             SqlBackupType = ziplist.SqlBackupType,
                                             ArchiveSize = ziplist.ArchiveSize,
                                             CompressedSize = ziplist.CompressedSize
                                          });
                                       }
                                       else
                                       {
                                          //Setting BackupStatus before sending welvinia storage
                                          if (destinationinfodb.DestinationType == 3)
                                          {
                                             // The storage status is read for each archive sent to
                                             // type 3 and kept in BStorageStatus, which starts as
                                             // "N". Its last value also decides the reminder at
                                             // the end of the run.
                                             BStorageStatus = BackupsContentHandler.GetWelviNiaStorageStatus(
                                                ftpconnectiondata.UserName);
                                          }

                                          try
                                          {
                                             // Plan 2 cannot upload to type 3: the archive is
                                             // marked failed and a license warning is logged,
                                             // without opening any connection.
                                             if (LicensePlanId == "2" && destinationinfodb.DestinationType == 3)
                                             {
                                                ziplist.error = 1;
                                                ObjList.Add(new ObjList
                                                {
                                                   DestinationType = destinationinfodb.DestinationType,
                                                   ObjectName = ziplist.ObjectName,
                                                   IsSuccess = false,
                                                   ObjectType = ziplist.ObjectType,
                                                   SFiles = CombineUri(ftpconnectiondata.RemoteFolder, zipfileinfo.Name),
                                                   DestinationId = destinationinfodb.DestinationId,
                                                   SqlBackupType = ziplist.SqlBackupType,
                                                   ArchiveSize = ziplist.ArchiveSize,
                                                   CompressedSize = ziplist.CompressedSize
                                                });
                                                BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                                                   JsonConvert.SerializeObject(new[] { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Warning,
                                                   "WelviNiaStorageLicenseExceed");
                                             }
                                             else
                                             {
                                                //User Storage Limit Check With Status Files
                                                if (BStorageStatus == "F")
                                                {
                                                   // Status "F" marks the archive failed and logs a
                                                   // full-disk-space warning instead of uploading.
                                                   ziplist.error = 1;
                                                   ObjList.Add(new ObjList
                                                   {
                                                      DestinationType = destinationinfodb.DestinationType,
                                                      ObjectName = ziplist.ObjectName,
                                                      IsSuccess = false,
                                                      ObjectType = ziplist.ObjectType,
                                                      SFiles = CombineUri(ftpconnectiondata.RemoteFolder, zipfileinfo.Name),
                                                      DestinationId = destinationinfodb.DestinationId,
                                                      SqlBackupType = ziplist.SqlBackupType,
                                                      ArchiveSize = ziplist.ArchiveSize,
                                                      CompressedSize = ziplist.CompressedSize
                                                   });
                                                   BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                                                      JsonConvert.SerializeObject(new[] { jobinfo.JobName }),
                                                      (int)Enums.BackupLogSeverty.Warning,
                                                      "WelviNiaStorageFullDiskSpace");
                                                }
                                                else
                                                {
                                                   // Status "L" only logs a low-disk-space warning, and
                                                   // the upload still goes ahead.
                                                   if (BStorageStatus == "L")
                                                      BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                                                         JsonConvert.SerializeObject(new[] { jobinfo.JobName }),
                                                         (int)Enums.BackupLogSeverty.Warning,
                                                         "WelviNiaStorageLowDiskSpace");

                                                   //Destination Type FTP
                                                   var ftpconnection = new FtpConnection();
                                                   // A new connection is opened for every archive and
                                                   // closed in finally.
                                                   var ftpClient = ftpconnection.CreateFtp(ftpconnectiondata.Host, ftpconnectiondata.Port,
                                                      ftpconnectiondata.UserName, CryptographyExt.DecryptString(ftpconnectiondata.Password, true),
                                                      ftpconnectiondata.SslMode, ftpconnectiondata.ConnectionMode);
                                                   try
                                                   {
                                                      // Same five-slot layout as in the compression stage,
                                                      // read by backgroundWorker4_UploadProgressChanged.
                                                      object[] progressarray = new object[5];
                                                      var ftpprogress = new Progress<double>(x =>
                                                      {
                                                         try
                                                         {
                                                            backgroundWorker4.ReportProgress((int)x, progressarray);
                                                         }
                                                         catch (Exception ex)
                                                         {
                                                         }
                                                      });

                                                      progressarray[0] = WriteSwitch;
                                                      // For destinations other than type 3 the logged
                                                      // target is a link built from the user name, host
                                                      // and port; for type 3 only the host is shown.
                                                      progressarray[1] = BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId,
                                                              computerInfo.ClientKey,
                                                              JsonConvert.SerializeObject(new[]
                                                              {
                                                                 zipfileinfo.Name,
                                                                 destinationinfodb.DestinationType != 3
                                                                    ? "<a target=\"_blank\" href=\"ftp://" + ftpconnectiondata.UserName + "@"
                                                                       + ftpconnectiondata.Host + ":"
                                                                       + ftpconnectiondata.Port + "\">"
                                                                       + ftpconnectiondata.Host + "</a>"
                                                                    : ftpconnectiondata.Host
                                                              }),
                                                              (int)Enums.BackupLogSeverty.Info, "FtpEngine");

                                                      progressarray[2] = BackupId;
                                                      progressarray[3] = computerInfo.ClientKey;
                                                      progressarray[4] = JsonConvert.SerializeObject(
                                                         new[]
                                                         {
                                                            zipfileinfo.Name,
                                                            destinationinfodb.DestinationType != 3
                                                               ? "<a target=\"_blank\" data-progress=\"%biprogress\" href=\"ftp://" + ftpconnectiondata.UserName + "@"
                                                                 + ftpconnectiondata.Host + ":" + ftpconnectiondata.Port + "\">"
                                                                 + ftpconnectiondata.Host + "</a>"
                                                               : ftpconnectiondata.Host
                                                         });
                                                      // DoCreateFolder makes sure the remote folder exists
                                                      // and moves into it. An existing remote file is
                                                      // overwritten; the upload reports its progress.
                                                      ftpClient.UploadFile(zipfileinfo.FullName,
                                                         CombineUri(DoCreateFolder(ftpconnectiondata.RemoteFolder, ftpClient), zipfileinfo.Name),
                                                         FtpRemoteExists.Overwrite, false, FtpVerify.None, p => ((IProgress<double>)ftpprogress).Report(p.Progress));
                                                      // Success records carry RestorePath and
                                                      // LastCheckpointLsn, which failure records leave
                                                      // unset. SFiles joins the configured RemoteFolder
                                                      // and the name with CombineUri, so "/backups/" and
                                                      // "a.zip" give "/backups/a.zip", while the upload
                                                      // itself went to the folder that DoCreateFolder
                                                      // returned.
                                                      ObjList.Add(new ObjList
                                                      {
                                                         DestinationType = destinationinfodb.DestinationType,
                                                         ObjectName = ziplist.ObjectName,
                                                         IsSuccess = true,
                                                         ObjectType = ziplist.ObjectType,
                                                         SFiles = CombineUri(ftpconnectiondata.RemoteFolder, zipfileinfo.Name),
                                                         DestinationId = destinationinfodb.DestinationId,
                                                         RestorePath = ziplist.RestorePath,
                                                         SqlBackupType = ziplist.SqlBackupType,
                                                         LastCheckpointLsn = ziplist.LastCheckpointLsn,
                                                         ArchiveSize = ziplist.ArchiveSize,
                                                         CompressedSize = ziplist.CompressedSize
                                                      });
                                                   }
                                                   catch (Exception ex)
                                                   {
                                                      ziplist.error = 1;
                                                      ObjList.Add(new ObjList
                                                      {
                                                         DestinationType = destinationinfodb.DestinationType,
                                                         ObjectName = ziplist.ObjectName,
                                                         IsSuccess = false,
                                                         ObjectType = ziplist.ObjectType,
                                                         SFiles = CombineUri(ftpconnectiondata.RemoteFolder, zipfileinfo.Name),
                                                         DestinationId = destinationinfodb.DestinationId,
                                                         SqlBackupType = ziplist.SqlBackupType,
                                                         ArchiveSize = ziplist.ArchiveSize,
                                                         CompressedSize = ziplist.CompressedSize
                                                      });
                                                      // The inner exception's message, when there is one,
                                                      // is appended after a <br>.
                                                      BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                                                         JsonConvert.SerializeObject(new[]
                                                         {
                                                            ex.Message + (ex.InnerException != null
                                                               ? "<br>" + ex.InnerException.Message
                                                               : "")
                                                         }), (int)Enums.BackupLogSeverty.Critical,
                                                         "FtpEngine");
                                                   }
                                                   finally
                                                   {
                                                      if (ftpconnection.IsConnected())
                                                         try
                                                         {
                                                            ftpconnection.Disconnect();
                                                         }
                                                         catch (Exception ex)
                                                         {
                                                            args4.Result = ex;
                                                         }
                                                   }
                                                }
                                             }
                                          }
                                          catch (Exception ex)
                                          {
                                             // Catches failures outside the upload call, such as
                                             // reading the storage status, and adds the same kind
                                             // of failed record.
                                             ziplist.error = 1;
                                             ObjList.Add(new ObjList
                                             {
                                                DestinationType = destinationinfodb.DestinationType,
                                                ObjectName = ziplist.ObjectName,
                                                IsSuccess = false,
                                                ObjectType = ziplist.ObjectType,
                                                SFiles = CombineUri(ftpconnectiondata.RemoteFolder, zipfileinfo.Name),
                                                DestinationId = destinationinfodb.DestinationId,
                                                SqlBackupType = ziplist.SqlBackupType,
                                                ArchiveSize = ziplist.ArchiveSize,
                                                CompressedSize = ziplist.CompressedSize
                                             });
                                             BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                                                JsonConvert.SerializeObject(new[]
                                                {
                                                   ex.Message + (ex.InnerException != null
                                                      ? "<br>" + ex.InnerException.Message
                                                      : "")
                                                }), (int)Enums.BackupLogSeverty.Critical,
                                                "FtpEngine");
                                          }
                                       }
                                    } //endif

                                    //destination type filesystem
                                    if (destinationinfodb.DestinationType == 1) //file system
                                    {
                                       // File-system destination: the archive is copied in 1 MiB
                                       // chunks to RemoteFolder under its own name.
                                       var driveExistsbool = false;

                                       try
                                       {
                                          // A missing local folder is created. A UNC folder is
                                          // mapped to U: instead, while the copy below still
                                          // writes to the UNC path itself.
                                          if (!IsPathUnc(ftpconnectiondata.RemoteFolder))
                                             if (!Directory.Exists(ftpconnectiondata.RemoteFolder))
                                                Directory.CreateDirectory(ftpconnectiondata.RemoteFolder);

                                          if (IsPathUnc(ftpconnectiondata.RemoteFolder))
                                          {
                                             driveExistsbool = true;
                                             var userName = ftpconnectiondata.UserName;
                                             var password = CryptographyExt.DecryptString(ftpconnectiondata.Password, true);
                                             var nwDrive = new NetworkDrive
                                             {
                                                Force = false,
                                                Persistent = false,
                                                LocalDrive = "U:",
                                                PromptForCredentials = false,
                                                ShareName = ftpconnectiondata.RemoteFolder,
                                                SaveCredentials = false
                                             };

                                             if (password == "" && userName == "")
                                                nwDrive.MapDrive();
                                             else if (userName == "")
                                                nwDrive.MapDrive(password);
                                             else
                                                nwDrive.MapDrive(userName, password);

                                             nwDrive = null;
                                          }

                                          object[] progressarray = new object[5];
                                          progressarray[0] = WriteSwitch;
                                          // Slot 1 again holds the id of this FileSystemSend
                                          // entry, which the progress reports rewrite.
                                          progressarray[1] = BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId,
                                             computerInfo.ClientKey,
                                             JsonConvert.SerializeObject(new[]
                                             {
                                                zipfileinfo.Name,
                                                ftpconnectiondata.RemoteFolder
                                             }),
                                             (int)Enums.BackupLogSeverty.Info, "FileSystemSend");

                                          progressarray[2] = BackupId;
                                          progressarray[3] = computerInfo.ClientKey;
                                          progressarray[4] = JsonConvert.SerializeObject(
                                             new[]
                                             {
                                                zipfileinfo.Name,
                                                "<span data-progress=\"%biprogress\">" + ftpconnectiondata.RemoteFolder + "</span>"
                                             });

                                          var buffer = new byte[1048576];
                                          using (var sourceFile = new FileStream(zipfileinfo.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
                                          {
                                             var destinationFilePath =
                                                Combine(ftpconnectiondata.RemoteFolder, zipfileinfo.Name);

                                             var destinationFileInfo = new FileInfo(destinationFilePath);
                                             var destinationFullName = destinationFileInfo.FullName;

                                             // Source dosyanın uzunluğunu al
                                             var totalBytes = sourceFile.Length;
                                             // FileMode.Create overwrites an existing archive of
                                             // the same name at the destination.
                                             using (var destinationFile = new FileStream(destinationFullName, FileMode.Create, FileAccess.Write, FileShare.None))
                                             {
                                                long totalBytesRead = 0;
                                                int bytesRead;

                                                // Kaynak dosyadan okuma ve hedef dosyaya yazma işlemleri
                                                while ((bytesRead = sourceFile.Read(buffer, 0, buffer.Length)) > 0)
                                                {
                                                   totalBytesRead += bytesRead;

                                                   // Yüzde ilerlemeyi hesapla
                                                   var percentComplete = totalBytesRead * 100.0 / totalBytes;

                                                   // Hedef dosyaya veriyi yaz
                                                   destinationFile.Write(buffer, 0, bytesRead);
                                                   // Every chunk reports progress; unlike the download
                                                   // copies, there is no pause between chunks.
                                                   backgroundWorker4.ReportProgress((int)percentComplete, progressarray);
                                                }

                                                destinationFile.Close();
                                             }

                                             sourceFile.Close();
                                          }

                                          // For a file-system destination SFiles is the local or
                                          // UNC path built with Combine, not CombineUri.
                                          ObjList.Add(new ObjList
                                          {
                                             DestinationType = destinationinfodb.DestinationType,
                                             ObjectName = ziplist.ObjectName,
                                             IsSuccess = true,
                                             ObjectType = ziplist.ObjectType,
                                             SFiles = Combine(ftpconnectiondata.RemoteFolder, zipfileinfo.Name),
                                             DestinationId = destinationinfodb.DestinationId,
                                             RestorePath = ziplist.RestorePath,
                                             SqlBackupType = ziplist.SqlBackupType,
                                             LastCheckpointLsn = ziplist.LastCheckpointLsn,
                                             ArchiveSize = ziplist.ArchiveSize,
                                             CompressedSize = ziplist.CompressedSize
                                          });
                                       }
                                       catch (Exception ex)
                                       {
                                          ziplist.error = 1;
                                          ObjList.Add(new ObjList
                                          {
                                             DestinationType = destinationinfodb.DestinationType,
                                             ObjectName = ziplist.ObjectName,
                                             IsSuccess = false,
                                             ObjectType = ziplist.ObjectType,
                                             SFiles = Combine(ftpconnectiondata.RemoteFolder,
                                                zipfileinfo.Name),
                                             DestinationId = destinationinfodb.DestinationId,
                                             SqlBackupType = ziplist.SqlBackupType,
                                             ArchiveSize = ziplist.ArchiveSize,
                                             CompressedSize = ziplist.CompressedSize
                                          });
                                          BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                                             JsonConvert.SerializeObject(new[]
                                             {
                                                ex.Message + (ex.InnerException != null
                                                   ? "<br>" + ex.InnerException.Message
                                                   : "")
                                             }), (int)Enums.BackupLogSeverty.Critical,
                                             "FileSystemSend");
                                       }
                                       finally
                                       {
                                          // Removes the U: mapping after each archive, whether the
                                          // copy worked or not.
                                          if (driveExistsbool)
                                          {
                                             var nwDrive = new NetworkDrive { LocalDrive = "U:" };
                                             nwDrive.UnMapDrive();
                                          }
                                       }
                                    }
                                 }
                              }
                           }
                           catch (Exception ex)
                           {
                              // An exception outside the per-destination try blocks ends the whole
                              // upload loop. It is written to the event log and as a Critical
                              // entry, and stage 4 still runs.
                              args4.Result = ex;
                              Exceptions.WriteErrorToEventLog(ex.Message + "25eventlog");
                              BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                                 JsonConvert.SerializeObject(new[]
                                 {
                                    ex.Message + (ex.InnerException != null
                                       ? "<br>" + ex.InnerException.Message
                                       : "")
                                 }), (int)Enums.BackupLogSeverty.Critical,
                                 "FileSystemSend");
                           }
                        };
                        backgroundWorker4.RunWorkerCompleted += (sender4, args4) =>
                        {
                           //This code removes partition temporary backup files && bak

                           var backgroundWorker2 = new BackgroundWorker();
                           // Stage 4 removes the local archives, writes the totals and backup
                           // objects, deletes copies older than each destination's keeping days,
                           // and logs Finished.
                           backgroundWorker2.DoWork += (sender1, args3) => //remove bak && archive files
                           {
                              try
                              {
                                 if (CancelJobList.Contains(BackupId)) return;

                                 // Deletes every archive in ZipList, failed or not; the good .bak
                                 // files were already removed in stage 2.
                                 foreach (var item in ZipList)
                                    if (File.Exists(item.container))
                                       File.Delete(item.container);

                                 BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId,
                                    computerInfo.ClientKey, JsonConvert.SerializeObject(
                                       new[] { jobinfo.JobName }),
                                    (int)Enums.BackupLogSeverty.Info,
                                    "FileSystemClean");

                                 //Update backup record with additonal parameters

                                 var objListAddcount = ZipList.Where(m => m.error > 0).Count() + BakList.Where(m => m.error > 0).Count();
                                 // Example: two databases, where db2's backup failed, and one
                                 // folder. ZipList holds db1, db2 and the folder, and BakList
                                 // holds db1 and db2, so the error count above is 1 + 1 = 2. This
                                 // value is 3 - 2 = 1, the number of folder entries with failed
                                 // ones included, and the next value is 2, the number of BakList
                                 // entries.
                                 var objListAddSuccesscount = ZipList.Count - BakList.Count; //archive - database file deviation
                                 var objListAddFaileddatabasecount = BakList.Count;
                                 var objListSuccesscount = 0;
                                 // Successful uploads are counted only when some entry failed; a
                                 // run without failures passes 0 here.
                                 if (objListAddcount > 0)
                                    foreach (var objlist in ObjList)
                                       if (objlist.IsSuccess)
                                          objListSuccesscount++;

                                 // The counts go to the backup record together with asize and
                                 // fsize.
                                 BackupsContentHandler.UpdateBackup(BackupId, JobId, ClientJobId,
                                    jobinfo.ClientKey, 0, false, asize, fsize, objListSuccesscount, objListAddcount,
                                    objListAddFaileddatabasecount, objListAddSuccesscount, LastRunAt);

                                 //inserting backup objects
                                 foreach (var item in ObjList)
                                 {
                                    // Each result, successful or not, is saved both through
                                    // BackupsContentHandler and in the local BackupDatabaseHandler
                                    // store, and the job's last-modified time is updated once per
                                    // result.
                                    BackupsContentHandler.SaveBackupObjects(BackupId,
                                       JobId, jobinfo.ClientKey, item.ObjectName, item.ObjectType, item.DestinationId,
                                       item.IsSuccess, item.DestinationType, item.SFiles, item.RestorePath,
                                       item.SqlBackupType, item.LastCheckpointLsn, item.CompressedSize,
                                       item.ArchiveSize);
                                    var backupDatabaseHandler = new BackupDatabaseHandler();
                                    backupDatabaseHandler.SaveBackupObjects(BackupId, item.ObjectName, item.ObjectType, item.DestinationId,
                                       item.IsSuccess, item.DestinationType, item.SFiles, JobId);

                                    var jobDatabaseHandler = new JobDatabaseHandler();
                                    jobDatabaseHandler.UpdateJobLastModifiedAt(ClientJobId);
                                 }

                                 //deleting old files
                                 foreach (var item in JsonConvert
                                              .DeserializeObject<List<string>>(jobinfo.Destinations))
                                 {
                                    // Old copies are deleted per destination, using Days from the
                                    // same settings.
                                    var destinationinfodb = new DestinationDatabaseHandler().GetDestinationInfo(item);
                                    var ftpconnectiondata =
                                       JsonConvert.DeserializeObject<TestFtp>(destinationinfodb.DestinationSettings);

                                    //keepingdays

                                    if (LicensePlanId == "2" && Convert.ToInt32(ftpconnectiondata.Days) > 3) ftpconnectiondata.Days = "3";

                                    // The cutoff is Days before now, cut back to midnight of that
                                    // UTC date: Days "7" at 15:30 on day D gives 00:00 on day D -
                                    // 7. A Days value that is not a number throws here and ends
                                    // the stage through its outer catch.
                                    var since = DateTime.UtcNow.AddDays(Convert.ToInt32(ftpconnectiondata.Days) * -1);
                                    since = new DateTime(since.Year, since.Month, since.Day);
                                    if (destinationinfodb.DestinationType == 2 ||
                                        destinationinfodb.DestinationType == 3)
                                    {
                                       // Gets the objects that GetBackupObjectsForDelete lists for
                                       // this job, cutoff and destination; a null result becomes
                                       // an empty list.
                                       var backuplistraw = BackupsContentHandler.GetBackupObjectsForDelete(JobId,
                                          jobinfo.ClientKey, since, destinationinfodb.DestinationId,
                                          destinationinfodb.DestinationType);
                                       var backuplist = JsonSerializer.Deserialize<List<BackupObjects>>(backuplistraw.GetRawText(), JsonSerializerOptions.Web);
                                       if (backuplist == null) backuplist = new List<BackupObjects>();
                                       var ftpconnection = new FtpConnection();
                                       foreach (var bakitem in backuplist)
                                          try
                                          {
                                             // A client is created for each old object. The
                                             // object's record is deleted in finally, whether or
                                             // not the remote delete worked, and the connection is
                                             // closed there too.
                                             var ftpClient = ftpconnection.CreateFtp(ftpconnectiondata.Host,
                                                ftpconnectiondata.Port, ftpconnectiondata.UserName,
                                                CryptographyExt.DecryptString(ftpconnectiondata.Password, true),
                                                ftpconnectiondata.SslMode, ftpconnectiondata.ConnectionMode);
                                             var fileInfo = new FileInfo(bakitem.SFiles);
                                             ftpClient.DeleteFile(bakitem.SFiles);
                                             BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId,
                                                computerInfo.ClientKey, JsonConvert.SerializeObject(
                                                   new[]
                                                   {
                                                      bakitem.ObjectName,
                                                      new DbSqlBackupType { BackupType = (SqlBackupType)(byte)bakitem.SqlBackupType.GetValueOrDefault() }.Name,
                                                      bakitem.BackupTime != null
                                                         ? bakitem.BackupTime.ToString()
                                                         : "",
                                                      fileInfo.Name
                                                   }), (int)Enums.BackupLogSeverty.Info,
                                                "OldBackupFileClean");
                                          }
                                          catch (Exception ex)
                                          {
                                             BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey, JsonConvert.SerializeObject(new[]
                                                {
                                                   ex.Message + (ex.InnerException != null
                                                      ? "<br>" + ex.InnerException.Message
                                                      : "")
                                                }), (int)Enums.BackupLogSeverty.Critical,
                                                "FtpEngine");
                                          }
                                          finally
                                          {
                                             BackupsContentHandler.DeleteBackupObjects(bakitem.ObjectId,
                                                jobinfo.ClientKey);
                                             if (ftpconnection.IsConnected())
                                                try
                                                {
                                                   ftpconnection.Disconnect();
                                                }
                                                catch (Exception)
                                                {
                                                }
                                          }
                                    }

                                    if (destinationinfodb.DestinationType == 1)
                                    //local
                                    {
                                       var backuplistraw = BackupsContentHandler.GetBackupObjectsForDelete(JobId,
                                          jobinfo.ClientKey, since, destinationinfodb.DestinationId,
                                          destinationinfodb.DestinationType);
                                       var backuplist = JsonSerializer.Deserialize<List<BackupObjects>>(backuplistraw.GetRawText(), JsonSerializerOptions.Web);
                                       if (backuplist == null) backuplist = new List<BackupObjects>();
                                       var driveExistsbool = false;
                                       foreach (var bakitem in backuplist)
                                          try
                                          {
                                             // For a UNC folder, U: is mapped again for each old
                                             // file and unmapped in finally.
                                             if (IsPathUnc(ftpconnectiondata.RemoteFolder))
                                             {
                                                driveExistsbool = true;
                                                var userName = ftpconnectiondata.UserName;
                                                var password =
                                                   CryptographyExt.DecryptString(ftpconnectiondata.Password,
                                                      true);
                                                var nwDrive = new NetworkDrive
                                                {
                                                   Force = false,
                                                   Persistent = false,
                                                   LocalDrive = "U:",
                                                   PromptForCredentials = false,
                                                   ShareName = ftpconnectiondata.RemoteFolder,
                                                   SaveCredentials = false
                                                };

                                                if (password == "" && userName == "")
                                                   nwDrive.MapDrive();
                                                else if (userName == "")
                                                   nwDrive.MapDrive(password);
                                                else
                                                   nwDrive.MapDrive(userName, password);
                                             }

                                             var fileInfo = new FileInfo(bakitem.SFiles);
                                             // The record is removed before the file is deleted; a
                                             // File.Delete failure is only logged.
                                             BackupsContentHandler.DeleteBackupObjects(bakitem.ObjectId,
                                                jobinfo.ClientKey);
                                             File.Delete(bakitem.SFiles);
                                             BackupsContentHandler.SaveBackupLog(WriteSwitch, BackupId,
                                                computerInfo.ClientKey, JsonConvert.SerializeObject(
                                                   new[]
                                                   {
                                                      bakitem.ObjectName,
                                                      new DbSqlBackupType { BackupType = (SqlBackupType)(byte)bakitem.SqlBackupType.GetValueOrDefault() }.Name,
                                                      bakitem.BackupTime != null
                                                         ? bakitem.BackupTime.ToString()
                                                         : "",
                                                      fileInfo.Name
                                                   }), (int)Enums.BackupLogSeverty.Info,
                                                "OldBackupFileClean");
                                          }
                                          catch (Exception ex)
                                          {
                                             BackupsContentHandler.SaveBackupLog(true, BackupId,
                                                computerInfo.ClientKey, JsonConvert.SerializeObject(
                                                   new[]
                                                   {
                                                      ex.Message + (ex.InnerException != null
                                                         ? "<br>" + ex.InnerException.Message
                                                         : "")
                                                   }), (int)Enums.BackupLogSeverty.Critical,
                                                "FtpEngine");
                                          }
                                          finally
                                          {
                                             if (driveExistsbool)
                                             {
                                                var nwDrive = new NetworkDrive { LocalDrive = "U:" };
                                                nwDrive.UnMapDrive();
                                             }
                                          }
                                    }
                                 }

                                 // Finished is logged only when the whole cleanup ran without an
                                 // exception escaping.
                                 BackupsContentHandler.SaveBackupLog(true, BackupId, computerInfo.ClientKey,
                                    JsonConvert.SerializeObject(new[]
                                       { jobinfo.JobName }), (int)Enums.BackupLogSeverty.Info,
                                    "Finished");
                              }
                              catch (Exception ex)
                              {
                                 // Any failure that escapes stage 4 ends it with a Critical entry
                                 // under the Finished key.
                                 BackupsContentHandler.SaveBackupLog(true, BackupId,
                                    computerInfo.ClientKey, JsonConvert.SerializeObject(
                                       new[] { ex.Message }), (int)Enums.BackupLogSeverty.Critical,
                                    "Finished");
                              }
                           };

                           backgroundWorker2.RunWorkerCompleted += (sender3, args3) => //last 
                           {
                              // A low storage status left over from stage 3 triggers a reminder.
                              if (BStorageStatus == "L")
                                 BackupsContentHandler.ReminderStorageStatus(computerInfo.ClientKey, BStorageStatus,
                                    JobId);
                              // Every stage returns early for a cancelled id, but its completion
                              // handler still runs, so a cancelled run reaches this point. Here
                              // the id is removed and the record is closed with the sizes reached
                              // so far and zero counts.
                              if (CancelJobList.Contains(BackupId))
                              {
                                 CancelJobList.Remove(BackupId);
                                 BackupsContentHandler.UpdateBackup(BackupId, JobId, ClientJobId,
                                    jobinfo.ClientKey, 0, false, asize, fsize, 0, 0, 0, 0, LastRunAt);
                              }

                              //turn off running
                              AddRemoveRunningJobList(RunningJobInfo, false);
                           };
                           backgroundWorker2.RunWorkerAsync();
                        };
                        backgroundWorker4.RunWorkerAsync();
                     };
                     backgroundWorker5.RunWorkerAsync();
                  };
                  // Only stage 1 is started here, so RunJob returns while the backup goes on in
                  // the background.
                  backgroundWorker4.RunWorkerAsync();
               }
            }
         }
      }
   }

   /// <summary>
   /// Marks a backup as cancelled and closes it at once with Stoped and Finished entries and
   /// UpdateBackupForce. A running RunJob chain sees the id only at the start of its next stage, so
   /// the current stage's work finishes first.
   /// </summary>
   public void CancelJob(long BackupId, string ClientKey, string Message)
   {
      CancelJobList.Add(BackupId);
      BackupsContentHandler.SaveBackupLog(true, BackupId, ClientKey,
         JsonConvert.SerializeObject(new[] { Message }), (int)Enums.BackupLogSeverty.Info,
         "Stoped");
      BackupsContentHandler.SaveBackupLog(true, BackupId, ClientKey,
         JsonConvert.SerializeObject(new[] { Message }), (int)Enums.BackupLogSeverty.Info, "Finished");
      BackupsContentHandler.UpdateBackupForce(BackupId, ClientKey);
   }

   /// <summary>
   /// Returns a value from a up to b - 1, using a new Random on each call.
   /// </summary>
   internal int rint(int a, int b)
   {
      return new Random().Next(a, b);
   }

   /// <summary>
   /// Joins two FTP path parts with exactly one slash: "/backups/" and "/a.zip" give
   /// "/backups/a.zip", and an empty first part gives "/a.zip".
   /// </summary>
   public static string CombineUri(string uri1, string uri2)
   {
      uri1 = uri1.TrimEnd('/');
      uri2 = uri2.TrimStart('/');
      return string.Format("{0}/{1}", uri1, uri2);
   }

   /// <summary>
   /// Local-path version of CombineUri (the system's separator). Example: "D:\\bk\\" and "a.zip" give "D:\\bk\\a.zip".
   /// </summary>
   public static string Combine(string uri1, string uri2)
   {
      // All trailing separators of the first part and all leading ones of the second are dropped
      // before one is inserted, so an empty first part gives a path that starts with the
      // separator.
      uri1 = uri1.TrimEnd(Path.DirectorySeparatorChar);
      uri2 = uri2.TrimStart(Path.DirectorySeparatorChar);
      return string.Format("{0}{2}{1}", uri1, uri2, Path.DirectorySeparatorChar);
   }

   /// <summary>
   /// Split characters for DoCreateFolder, so remote folders written with either slash are walked
   /// the same way.
   /// </summary>
   internal static readonly char[] PathSeparators = { '/', '\\' };

   /// <summary>
   /// Walks the remote folder one segment at a time from the client's current working directory,
   /// creating each missing segment and entering it, and returns the directory where it ends. For
   /// example, "/backups/daily" from "/" creates and enters "backups", then "daily", and returns
   /// "/backups/daily". The split drops leading slashes, so the walk is relative. On an error it
   /// logs and returns wherever it stopped.
   /// </summary>
   public string DoCreateFolder(string name, FtpClient rftpClient)
   {
      var File = rftpClient;
      try
      {
         File.GetWorkingDirectory();
         foreach (var Part in name.Split(PathSeparators, StringSplitOptions.RemoveEmptyEntries))
         {
            if (!File.DirectoryExists(Part))
               File.CreateDirectory(Part);
            File.SetWorkingDirectory(Part);
         }
      }
      catch (Exception ex)
      {
         ExceptionExt.LogError("", "DoCreateFolder", ex);
      }

      return File.GetWorkingDirectory();
   }

   private void zip_CompressionFinished(object sender, EventArgs e, string h)
   {
      Exceptions.WriteErrorToEventLog("Done: " + h);
   }

   /// <summary>
   /// Moves every file under source to the same relative place under target, replacing existing
   /// files, and then deletes the source tree. Target folders are made by replacing the source
   /// prefix in each file's folder, so "C:\src\a" becomes "C:\dst\a"; folders that hold no files
   /// are not recreated.
   /// </summary>
   public static void MoveDirectory(string source, string target)
   {
      // Trailing separators and spaces are trimmed so that the prefix replacement matches the
      // paths EnumerateFiles returns.
      var sourcePath = source.TrimEnd(Path.DirectorySeparatorChar, ' ');
      var targetPath = target.TrimEnd(Path.DirectorySeparatorChar, ' ');
      var files = Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories)
         .GroupBy(s => Path.GetDirectoryName(s));
      foreach (var folder in files)
      {
         var targetFolder = folder.Key.Replace(sourcePath, targetPath);
         Directory.CreateDirectory(targetFolder);
         foreach (var file in folder)
         {
            var targetFile = Path.Combine(targetFolder, Path.GetFileName(file));
            if (File.Exists(targetFile)) File.Delete(targetFile);
            File.Move(file, targetFile);
         }
      }
      Directory.Delete(source, true);
   }
}
#pragma warning restore CS0168, CA1416
