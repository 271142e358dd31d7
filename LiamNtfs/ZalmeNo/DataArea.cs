/*
 * Static helpers for NTFS data areas: a relative-path calculator, a name-derived hash identifier,
 * and methods that add or remove an inheritable access rule on a directory's ACL, plus an instance
 * type holding a folder list. Every static method logs its start and end through cLogManager, and
 * logs any exception at error level before rethrowing it, so callers still see the failure. The
 * add and remove methods build their rules with the same inheritance and propagation flags, so a
 * rule added by one can be stripped by the other when account, rights and control type also match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using LORDALIX.Logging;
using System.Reflection;

namespace ZalmeNo
{
    /// <summary>
    /// Instances only carry a folder list and a root identifier; all behaviour lives in static
    /// methods that need no instance.
    /// </summary>
    public class DataArea
    {
        /// <summary>
        /// Created empty by the constructor, so a newly built DataArea can be added to without a
        /// null check.
        /// </summary>
        public List<IAM_Folder> IAM_Folders;
        public string rootUID;

        /// <summary>
        /// Returns childFolder relative to rootFolder by comparing them as URIs. For example, root
        /// C:\Data\Share and child C:\Data\Share\Team give Team plus a trailing separator, and
        /// equal paths give an empty string. Both paths must be absolute, because the Uri
        /// constructor rejects relative strings.
        /// </summary>
        public static string GetRelativePath(string childFolder, string rootFolder)
        {
            cLogManager.LogMethodBegin(MethodInfo.GetCurrentMethod());
            try
            {
                string tmpChildFolder = childFolder;
                // Both paths get a trailing separator so that the URIs are treated as directories;
                // without it the root's last segment would be dropped, and C:\Data\Share would
                // relate to its child as Share\Team.
                if (!tmpChildFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    tmpChildFolder = childFolder + Path.DirectorySeparatorChar;
                }
                Uri childURI = new Uri(tmpChildFolder);

                string tmpRootFolder = rootFolder;
                if (!tmpRootFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    tmpRootFolder = rootFolder + Path.DirectorySeparatorChar;
                }
                Uri rootURI = new Uri(tmpRootFolder);

                // MakeRelativeUri yields forward slashes and percent escapes such as %20 for a
                // space, so the slashes are turned back into the platform separator and the
                // escapes are decoded.
                return Uri.UnescapeDataString(rootURI.MakeRelativeUri(childURI).ToString().Replace('/', Path.DirectorySeparatorChar));
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex, LORDALIX.Logging.LogLevels.Error);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodInfo.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of name with MD5 and returns the 16-byte digest as 32 lower-case
        /// hex characters. The same name always gives the same identifier, names that differ only
        /// in case give different ones, and a null name throws from GetBytes.
        /// </summary>
        public static string GetUniqueDataAreaID(string name)
        {
            cLogManager.LogMethodBegin(MethodInfo.GetCurrentMethod());
            try
            {
                MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
                UTF8Encoding encoder = new UTF8Encoding();
                string uniqueId = BitConverter.ToString(md5Hasher.ComputeHash(encoder.GetBytes(name)));
                // BitConverter writes byte pairs separated by dashes, such as 0A-1B; lowering the
                // case and dropping the dashes turns that into 0a1b.
                uniqueId = uniqueId.ToLower().Replace("-", "");
                return uniqueId;
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex, LORDALIX.Logging.LogLevels.Error);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodInfo.GetCurrentMethod());
            }
        }

        public DataArea()
        {
            IAM_Folders = new List<IAM_Folder>();
        }

        /// <summary>
        /// Adds a rule of the given control type for the account on the folder that child folders
        /// and files inherit.
        /// </summary>
        public static void AddDirectorySecurity(string baseFolderTechnicalName, string newFolderTechnicalName, SecurityIdentifier Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            cLogManager.LogMethodBegin(MethodInfo.GetCurrentMethod());
            try
            {
                DirectoryInfo dInfo = new DirectoryInfo(newFolderTechnicalName);
                // The ACL of the folder at newFolderTechnicalName is read, the rule is merged in,
                // and the whole descriptor is written back, so the existing entries are kept.
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                // The rule has object and container inheritance.
                dSecurity.AddAccessRule(new FileSystemAccessRule(Account, Rights, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, ControlType));
                cLogManager.DefaultLogger.LogEntry(LogLevels.Info, String.Format("Set ACL for folder: {0} for {1}", newFolderTechnicalName, Account));
                // The change takes effect only here; the log line above is written before this
                // call and does not confirm the write.
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex, LORDALIX.Logging.LogLevels.Error);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodInfo.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Removes the account's rights of the control type with the object and container
        /// inheritance that AddDirectorySecurity gives, so child folders and files lose them too.
        /// </summary>
        public static void RemoveDirectorySecurity(string FileName, string Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            cLogManager.LogMethodBegin(MethodInfo.GetCurrentMethod());
            try
            {
                // Get a DirectorySecurity object that represents the 
                // current security settings.
                DirectoryInfo dInfo = new DirectoryInfo(FileName);
                // Account is a name string rather than a SID, so the rule identity is resolved as
                // an account name and must denote the same principal as the rule being removed. If
                // no rule matches, the descriptor is written back unchanged.
                DirectorySecurity dSecurity = dInfo.GetAccessControl();

                // Remove the FileSystemAccessRule from the security settings. 
                dSecurity.RemoveAccessRule(new FileSystemAccessRule(Account, Rights, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, ControlType));

                // Set the new access settings.
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex, LORDALIX.Logging.LogLevels.Error);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodInfo.GetCurrentMethod());
            }
        }
    }
}
