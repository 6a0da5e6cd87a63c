/*
 * Records a salted SHA-256 of a file's text in a JSON metadata file and later checks the file
 * against it. CreateAndSaveFileContentMetadata hashes the file and writes the digest through
 * SaveFileMetadata. VerifyFileHash reads it back through LoadFileContentMetadata, recomputes the
 * hash the same way and compares the two. Both default to one registration_metadata.json beside
 * the file, so files in the same directory overwrite each other's record.
 */
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace SetupInstallCommon;

public static class FeatureSwitchMetadata
{
    const string DefaultRegistrationMetadataFilename = "registration_metadata.json";
    
    public static string GetDefaultConstantMetadataPath(string filePath)
    {
        // For C:\app\tool.exe this gives C:\app\registration_metadata.json.
        return Path.Combine(Path.GetDirectoryName(filePath)!, DefaultRegistrationMetadataFilename);
    }

    public static bool VerifyFileHash(string filePath)
    {
        return VerifyFileHash(filePath, GetDefaultConstantMetadataPath(filePath));
    }

    public static bool VerifyFileHash(string filePath, string metadataFilePath)
    {
        if (string.IsNullOrEmpty(metadataFilePath))
        {
            // An empty path is rejected with the same exception as null.
            throw new ArgumentNullException(nameof(metadataFilePath));
        }
        // A missing metadata file yields null, which the null-conditional turns into a false
        // result below.
        var fileMetadata = LoadFileContentMetadata(metadataFilePath);
        var storedHash = fileMetadata?.hash;
        if (string.IsNullOrEmpty(storedHash))
        {
            return false;
        }
        var computedHash = ComputeFileContentHashWithSalt(filePath, s_hashSalt);
        // The comparison is ordinal and case-sensitive; both sides are lowercase hex from
        // ComputeHash.
        return storedHash == computedHash;
    }

    public static string GetPerFileMetaDataPath(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
        // For C:\app\tool.exe this gives C:\app\tool_metadata.json.
        var metadataFileName = $"{fileNameWithoutExtension}_metadata.json";
        return Path.Combine(directory!, metadataFileName);
    }

    public static void SaveFileMetadata(FileMetadata metadata, string metadataFilePath)
    {
        using (var stringWriter = new StringWriter())
        {
            var jsonSerializer = new JsonSerializer();
            jsonSerializer.Serialize(stringWriter, metadata);
            var jsonString = stringWriter.ToString();
            // Overwrites any existing metadata file.
            File.WriteAllText(metadataFilePath, jsonString);
        }
    }

    public static FileMetadata? LoadFileContentMetadata(string metadataFilePath)
    {
        if (!File.Exists(metadataFilePath))
        {
            return null;
        }
        var metadata = new FileMetadata();
        var jsonString = File.ReadAllText(metadataFilePath);
        // https://stackoverflow.com/questions/44140590/dynamic-class-deserialization-using-newtonsoft
        // https://stackoverflow.com/a/7330160
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
        // Saving uses Newtonsoft but loading uses DataContractJsonSerializer; both map the public
        // field hash by its own name. Malformed JSON throws rather than returning null.
        metadata = new DataContractJsonSerializer(metadata.GetType()).ReadObject(stream) as FileMetadata;
        return metadata;
    }
    public static void CreateAndSaveFileContentMetadata(string filePath) {
        CreateAndSaveFileContentMetadata(filePath, GetDefaultConstantMetadataPath(filePath));
    }
    
    // No constructor needed for DataContract classes
    [DataContract]
    public class FileMetadata
    {
        [DataMember]
        public string? hash;
    }

    /// <summary>
    /// Appended to the text before hashing, so a stored hash matches only when it was created and
    /// verified with this same value.
    /// </summary>
    static string s_hashSalt => "<HASH_SALT>";

    public static void CreateAndSaveFileContentMetadata(string filePath, string metadataFilePath)
    {
        if (string.IsNullOrEmpty(metadataFilePath))
        {
            throw new ArgumentNullException(nameof(metadataFilePath));
        }

        var hash = ComputeFileContentHashWithSalt(filePath, s_hashSalt);
        if (string.IsNullOrEmpty(hash))
        {
            return;
        }
        var fileMetadata = new FileMetadata
        {
            hash = hash
        };
        SaveFileMetadata(fileMetadata, metadataFilePath);
    }

    static string ComputeFileContentHashWithSalt(string filePath, string salt)
    {
        // The hash covers decoded text, not raw bytes, so a file with or without a UTF-8 byte
        // order mark gives the same digest. This throws if the file is missing.
        var content = File.ReadAllText(filePath);
        return ComputeHashWithSalt(content, salt);
    }

    static string ComputeHashWithSalt(string content, string salt)
    {
        return ComputeHash(content + salt);
    }

    static string ComputeHash(string contentToEncode)
    {
        var sha256 = SHA256.Create();
        var contentToEncodeAsBytes = Encoding.UTF8.GetBytes(contentToEncode);
        // Each of the 32 digest bytes becomes two lowercase hex digits, giving a 64-character
        // string.
        var hashAsHex = string.Concat(sha256.ComputeHash(contentToEncodeAsBytes).Select(b => $"{b:x2}"));
        return hashAsHex;
    }
}
