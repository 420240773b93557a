/*
 * Keeps an ActionJournal for the current user under local application data, encrypted with DPAPI
 * and capped at 64 KiB of ciphertext. Folder builds the two-level path, checking each step with
 * LocalGuard.Allowed. Save writes a temp file, then replaces or moves it onto the data file. Load
 * and RecycleSavedHistory call Folder(false), so before any Save they throw FileNotFoundException.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.IO;
using System.Security.Cryptography;
namespace Welvinix.Diagnostics{internal static class HistoryLocal{const int MaxEncryptedBytes=64*1024;static string Folder(bool create){string p=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);if(!LocalGuard.Allowed(p,false))throw new IOException();foreach(string s in new[]{"Welvinix","GameDiagnosis"}){p=Path.Combine(p,s);if(!LocalGuard.Allowed(p,true))throw new IOException();if(create)Directory.CreateDirectory(p);if(!create && !Directory.Exists(p))throw new FileNotFoundException();if(!LocalGuard.Allowed(p,false))throw new IOException();}return p;}internal static void Save(ActionJournal history){byte[] e=ProtectedData.Protect(history.Encode(),null,DataProtectionScope.CurrentUser);if(e.Length>MaxEncryptedBytes)throw new IOException();string d=Folder(true),f=Path.Combine(d,"history-v2.dat"),t=Path.Combine(d,"history-v2.tmp");if(!LocalGuard.Allowed(f,true)||!LocalGuard.Allowed(t,true))throw new IOException();using(FileStream output=new FileStream(t,FileMode.Create,FileAccess.Write,FileShare.None)){output.Write(e,0,e.Length);output.Flush(true);}if(!LocalGuard.Allowed(f,true)||!LocalGuard.Allowed(t,false))throw new IOException();if(File.Exists(f))File.Replace(t,f,null);else File.Move(t,f);}
/// <summary>
/// The size cap is checked before allocating. The loop tolerates short reads, and the final checks
/// reject a file that shrank or grew while being read. Unprotect decrypts only under the same user
/// account.
/// </summary>
internal static ActionJournal Load(){string path=Path.Combine(Folder(false),"history-v2.dat");if(!LocalGuard.Allowed(path,false))throw new IOException();byte[] b;using(FileStream input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(input.Length>MaxEncryptedBytes)throw new IOException();b=new byte[(int)input.Length];int at=0,r;while(at<b.Length&&(r=input.Read(b,at,b.Length-at))>0)at+=r;if(at!=b.Length||input.ReadByte()!=-1)throw new IOException();}return ActionJournal.Decode(ProtectedData.Unprotect(b,null,DataProtectionScope.CurrentUser));}
/// <summary>
/// Missing files are skipped. A temp file left by an interrupted Save is recycled too. Cancelling
/// the shell dialog throws OperationCanceledException.
/// </summary>
internal static void RecycleSavedHistory(){string folder=Folder(false);foreach(string leaf in new[]{"history-v2.dat","history-v2.tmp"}){string path=Path.Combine(folder,leaf);if(File.Exists(path)){if(!LocalGuard.Allowed(path,false))throw new IOException();FileSystem.DeleteFile(path,UIOption.AllDialogs,RecycleOption.SendToRecycleBin,UICancelOption.ThrowException);}}}}}
