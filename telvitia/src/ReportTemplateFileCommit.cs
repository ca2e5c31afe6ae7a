/*
 * Provides the file primitives shared by the report template stores. They are a per-file writer
 * lease, a test for read failures that mean a file is temporarily unavailable, and a commit that
 * serialises a template list to a private temporary file and swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace telvitia
{
    internal static class ReportTemplateFileCommit
    {
        /// <summary>
        /// Returns an open handle on path.lock with FileShare.None; the caller owns it and must
        /// dispose it to release the lease. While it is held, another AcquireWriter for the same
        /// path throws.
        /// </summary>
        internal static FileStream AcquireWriter(string path)
        {
            string full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            return new FileStream(full + ".lock", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Walks the exception and up to seven inner exceptions, eight levels in all. Access denial
        /// or an I/O error at any of those levels counts as unavailable, while a format error such
        /// as an XML exception does not.
        /// </summary>
        internal static bool IsUnavailableRead(Exception error)
        {
            for (int depth = 0; error != null && depth < 8; depth++, error = error.InnerException)
                if (error is UnauthorizedAccessException
                    || (error is IOException && !(error is InvalidDataException)))
                    return true;
            return false;
        }

        internal static void WriteAll<T>(string path, List<T> templates,
            bool preserveBackup)
        {
            path = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            // The leading dot and the GUID make the name unique per call; NoOwnedTemps in the
            // self-tests searches for exactly this pattern.
            string temp = Path.Combine(directory, "." + Path.GetFileName(path)
                + "." + Guid.NewGuid().ToString("N") + ".tmp");
            // This is set only after CreateNew succeeds, so the cleanup never deletes a file that
            // already existed under that name.
            bool tempOwned = false;
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    tempOwned = true;
                    new XmlSerializer(typeof(List<T>)).Serialize(output, templates);
                    output.Flush(true);
                }
                if (File.Exists(path))
                    File.Replace(temp, path, preserveBackup ? null : path + ".bak", true);
                else
                    File.Move(temp, path);
            }
            finally
            {
                // Cleanup failures are logged instead of thrown, so they cannot replace an
                // exception already leaving the try block.
                try
                {
                    if (tempOwned && File.Exists(temp)) File.Delete(temp);
                }
                catch (IOException error)
                {
                    AppDiagnostics.Log("ReportTemplateTemporaryCleanup", error);
                }
                catch (UnauthorizedAccessException error)
                {
                    AppDiagnostics.Log("ReportTemplateTemporaryCleanup", error);
                }
            }
        }
    }
}
