using System.IO.Compression;

namespace SetupInstallCommon;

public class DirectoryComposer
{
    /// <summary>
    /// Copies the folder to a uniquely named temp folder first and zips the copy, so files held
    /// open elsewhere can still be archived. Entries are relative to directoryPath without its root
    /// name, empty folders are not copied, and an existing outputZipPath makes CreateFromDirectory
    /// throw.
    /// </summary>
    public static void Compose(string directoryPath, string outputZipPath)
    {
        // Create a temporary directory for locked files
        string tempDir = Path.Combine(Path.GetTempPath(), "bd_temp_" + Guid.NewGuid().ToString());

        // The finally block removes the temp copy whether zipping succeeds or throws.
        try
        {
            // Create temporary directory
            Directory.CreateDirectory(tempDir);

            // First pass: copy all accessible files to temp directory
            foreach (string file in Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories))
            {
                try
                {
                    string relativePath = Path.GetRelativePath(directoryPath, file);
                    string destPath = Path.Combine(tempDir, relativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

                    // Try to copy using regular file copy
                    File.Copy(file, destPath, true);
                }
                catch (IOException)
                {
                    // Handle locked files by reading with shared access
                    try
                    {
                        // Only an IOException such as a sharing violation reaches this retry.
                        // FileShare.ReadWrite lets the read proceed while another process still
                        // writes the file. A file that fails here is left out without notice,
                        // while an UnauthorizedAccessException from the first copy aborts the
                        // whole compose.
                        string relativePath = Path.GetRelativePath(directoryPath, file);
                        string destPath = Path.Combine(tempDir, relativePath);
                        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

                        // Open the file with shared access
                        using (var sourceStream = new FileStream(file, FileMode.Open,
                               FileAccess.Read, FileShare.ReadWrite))
                        using (var destStream = new FileStream(destPath, FileMode.Create,
                               FileAccess.Write, FileShare.None))
                        {
                            // Copy contents
                            sourceStream.CopyTo(destStream);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Now zip the temp directory
            ZipFile.CreateFromDirectory(tempDir, outputZipPath,
                CompressionLevel.Optimal, false);
        }
        finally
        {
            // Clean up temp directory
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);
        }
    }
}
