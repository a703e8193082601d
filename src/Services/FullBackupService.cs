using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValvoVio.Models;

namespace ValvoVio.Services;

public static class FullBackupService
{
    private const string BackupFormat = "MelmeRen Full Backup";
    private static readonly byte[] EncryptionMagic = "HKBENC01"u8.ToArray();
    private const int EncryptionRounds = 210_000;
    private const int SaltLength = 16;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private const int HeaderLength = 40;

    private static readonly IReadOnlyDictionary<string, string> DataFiles =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["structure.json"] = AppPaths.StructureFile,
            ["sessions.json"] = AppPaths.SessionsFile,
            ["clients.json"] = AppPaths.ClientsFile,
            ["templates.json"] = AppPaths.TemplatesFile,
            ["intake_templates.json"] = AppPaths.IntakeTemplatesFile,
            ["client_intakes.json"] = AppPaths.IntakesFile,
            ["naslag.json"] = AppPaths.NaslagFile
        };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    public static FullBackupSummary Create(AppStore store, string destination, string password)
    {
        if (password.Length < 8)
            throw new ArgumentException("Het back-upwachtwoord moet minimaal 8 tekens bevatten.", nameof(password));

        var plainArchive = Path.Combine(Path.GetTempPath(), $"MelmeRenBackup-{Guid.NewGuid():N}.zip");
        try
        {
            var summary = CreatePlainArchive(store, plainArchive);
            EncryptFile(plainArchive, destination, password);
            return summary;
        }
        finally
        {
            try { File.Delete(plainArchive); } catch { }
        }
    }

    private static FullBackupSummary CreatePlainArchive(AppStore store, string destination)
    {
        store.SaveAllForBackup();
        var attachments = Directory.EnumerateFiles(AppPaths.DataDir)
            .Where(path => IsManagedAttachment(Path.GetFileName(path)))
            .OrderBy(Path.GetFileName, StringComparer.Ordinal)
            .ToList();

        var createdAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        var manifest = new FullBackupManifest
        {
            Format = BackupFormat,
            FormatVersion = 1,
            PlatformFamily = "windows",
            CreatedAt = createdAt,
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "",
            DataFiles = DataFiles.Keys.ToList(),
            AttachmentCount = attachments.Count
        };

        var directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        using (var output = new FileStream(destination, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
        {
            WriteJsonEntry(archive, "manifest.json", manifest);
            foreach (var (name, path) in DataFiles)
            {
                if (!File.Exists(path))
                    throw new InvalidDataException($"De back-up is onvolledig: {name} ontbreekt.");
                archive.CreateEntryFromFile(path, $"data/{name}", CompressionLevel.Optimal);
            }
            foreach (var path in attachments)
                archive.CreateEntryFromFile(path, $"attachments/{Path.GetFileName(path)}", CompressionLevel.Optimal);
        }

        return new FullBackupSummary(createdAt, store.Sessions.Count, store.Clients.Count, store.Templates.Count,
            store.IntakeTemplates.Count, store.Intakes.Count, store.NaslagBooks.Count, attachments.Count);
    }

    public static bool RequiresPassword(string source)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length < EncryptionMagic.Length)
            return false;
        Span<byte> magic = stackalloc byte[EncryptionMagic.Length];
        input.ReadExactly(magic);
        return magic.SequenceEqual(EncryptionMagic);
    }

    public static FullBackupSummary Inspect(string source, string? password = null) =>
        WithReadableBackup(source, password, InspectPlainArchive);

    private static FullBackupSummary InspectPlainArchive(string source)
    {
        using var archive = ZipFile.OpenRead(source);
        return Validate(archive);
    }

    public static FullBackupSummary Restore(string source, string? password = null) =>
        WithReadableBackup(source, password, RestorePlainArchive);

    private static FullBackupSummary RestorePlainArchive(string source)
    {
        FullBackupSummary summary;
        using (var preflight = ZipFile.OpenRead(source))
            summary = Validate(preflight);

        var restoreDir = Path.Combine(Path.GetTempPath(), $"MelmeRenRestore-{Guid.NewGuid():N}");
        var rollbackDir = Path.Combine(Path.GetTempPath(), $"MelmeRenRollback-{Guid.NewGuid():N}");
        Directory.CreateDirectory(restoreDir);
        Directory.CreateDirectory(rollbackDir);

        try
        {
            using (var archive = ZipFile.OpenRead(source))
            {
                foreach (var name in DataFiles.Keys)
                    Extract(RequiredEntry(archive, $"data/{name}"), Path.Combine(restoreDir, name));

                foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith("attachments/", StringComparison.Ordinal)))
                {
                    if (string.IsNullOrEmpty(entry.Name) || entry.FullName != $"attachments/{entry.Name}" ||
                        entry.Name != Path.GetFileName(entry.Name) || !IsManagedAttachment(entry.Name))
                    {
                        throw new InvalidDataException("Ongeldige bijlage in de back-up.");
                    }
                    Extract(entry, Path.Combine(restoreDir, entry.Name));
                }
            }

            var currentPaths = Directory.EnumerateFiles(AppPaths.DataDir)
                .Where(path => DataFiles.ContainsKey(Path.GetFileName(path)) ||
                               IsManagedAttachment(Path.GetFileName(path)))
                .ToList();
            foreach (var path in currentPaths)
                File.Copy(path, Path.Combine(rollbackDir, Path.GetFileName(path)), overwrite: true);

            try
            {
                foreach (var path in currentPaths)
                    File.Delete(path);
                foreach (var path in Directory.EnumerateFiles(restoreDir))
                    File.Copy(path, Path.Combine(AppPaths.DataDir, Path.GetFileName(path)), overwrite: true);
            }
            catch
            {
                foreach (var path in Directory.EnumerateFiles(AppPaths.DataDir)
                    .Where(path => DataFiles.ContainsKey(Path.GetFileName(path)) ||
                                   IsManagedAttachment(Path.GetFileName(path))))
                {
                    File.Delete(path);
                }
                foreach (var path in Directory.EnumerateFiles(rollbackDir))
                    File.Copy(path, Path.Combine(AppPaths.DataDir, Path.GetFileName(path)), overwrite: true);
                throw;
            }

            return summary;
        }
        finally
        {
            try { Directory.Delete(restoreDir, recursive: true); } catch { }
            try { Directory.Delete(rollbackDir, recursive: true); } catch { }
        }
    }

    private static T WithReadableBackup<T>(string source, string? password, Func<string, T> action)
    {
        if (!RequiresPassword(source))
            return action(source);
        if (string.IsNullOrEmpty(password))
            throw new InvalidDataException("Deze back-up is versleuteld. Voer het back-upwachtwoord in.");

        var plainArchive = Path.Combine(Path.GetTempPath(), $"MelmeRenRestore-{Guid.NewGuid():N}.zip");
        try
        {
            DecryptFile(source, plainArchive, password);
            return action(plainArchive);
        }
        finally
        {
            try { File.Delete(plainArchive); } catch { }
        }
    }

    private static void EncryptFile(string source, string destination, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var header = new byte[HeaderLength];
        EncryptionMagic.CopyTo(header, 0);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(EncryptionMagic.Length, 4), EncryptionRounds);
        salt.CopyTo(header, 12);
        nonce.CopyTo(header, 12 + SaltLength);

        var passwordBytes = Encoding.UTF8.GetBytes(password);
        var key = Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, EncryptionRounds, HashAlgorithmName.SHA256, 32);
        var plain = File.ReadAllBytes(source);
        var encrypted = new byte[plain.Length];
        var tag = new byte[TagLength];
        try
        {
            using (var aes = new AesGcm(key, TagLength))
                aes.Encrypt(nonce, plain, encrypted, tag, header);

            var directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            var temp = destination + $".tmp-{Guid.NewGuid():N}";
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(header);
                    output.Write(encrypted);
                    output.Write(tag);
                }
                File.Move(temp, destination, overwrite: true);
            }
            finally
            {
                try { File.Delete(temp); } catch { }
            }
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("De back-up kon niet worden versleuteld.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static void DecryptFile(string source, string destination, string password)
    {
        var data = File.ReadAllBytes(source);
        if (data.Length < HeaderLength + TagLength ||
            !data.AsSpan(0, EncryptionMagic.Length).SequenceEqual(EncryptionMagic))
        {
            throw new InvalidDataException("Dit is geen geldige versleutelde MelmeRen-back-up.");
        }

        var rounds = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(EncryptionMagic.Length, 4));
        if (rounds is < 10_000 or > 2_000_000)
            throw new InvalidDataException("Dit is geen geldige versleutelde MelmeRen-back-up.");

        var header = data.AsSpan(0, HeaderLength).ToArray();
        var salt = data.AsSpan(12, SaltLength).ToArray();
        var nonce = data.AsSpan(12 + SaltLength, NonceLength).ToArray();
        var cipherLength = data.Length - HeaderLength - TagLength;
        var cipher = data.AsSpan(HeaderLength, cipherLength);
        var tag = data.AsSpan(HeaderLength + cipherLength, TagLength);
        var plain = new byte[cipherLength];

        var passwordBytes = Encoding.UTF8.GetBytes(password);
        var key = Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, rounds, HashAlgorithmName.SHA256, 32);
        try
        {
            using (var aes = new AesGcm(key, TagLength))
                aes.Decrypt(nonce, cipher, tag, plain, header);
            File.WriteAllBytes(destination, plain);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException("Het wachtwoord is onjuist of de back-up is beschadigd.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(data);
        }
    }

    private static FullBackupSummary Validate(ZipArchive archive)
    {
        if (archive.Entries.GroupBy(e => e.FullName, StringComparer.Ordinal).Any(group => group.Count() > 1))
            throw new InvalidDataException("Dit is geen geldige MelmeRen-back-up.");

        FullBackupManifest manifest;
        try
        {
            manifest = ReadJson<FullBackupManifest>(archive, "manifest.json");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new InvalidDataException("Dit is geen geldige MelmeRen-back-up.", ex);
        }
        if (manifest.Format != BackupFormat)
            throw new InvalidDataException("Dit is geen geldige MelmeRen-back-up.");
        if (manifest.FormatVersion != 1)
            throw new InvalidDataException("Deze back-upversie wordt niet ondersteund.");
        if (manifest.PlatformFamily != "windows")
            throw new InvalidDataException("Deze back-up is niet gemaakt door de Windows-versie van MelmeRen.");

        foreach (var name in DataFiles.Keys)
            RequiredEntry(archive, $"data/{name}");

        try
        {
            ReadJson<HypnoStructure>(archive, "data/structure.json");
            var sessions = ReadJson<List<TherapySession>>(archive, "data/sessions.json");
            var clients = ReadJson<List<Client>>(archive, "data/clients.json");
            var templates = ReadJson<List<SessionTemplate>>(archive, "data/templates.json");
            var intakeTemplates = ReadJson<List<IntakeTemplate>>(archive, "data/intake_templates.json");
            var intakes = ReadJson<List<ClientIntake>>(archive, "data/client_intakes.json");
            var naslag = ReadJson<List<NaslagBook>>(archive, "data/naslag.json");

            var attachments = archive.Entries
                .Where(e => e.FullName.StartsWith("attachments/", StringComparison.Ordinal))
                .ToList();
            if (attachments.Any(e => string.IsNullOrEmpty(e.Name) || e.FullName != $"attachments/{e.Name}" ||
                                     e.Name != Path.GetFileName(e.Name) || !IsManagedAttachment(e.Name)) ||
                attachments.Count != manifest.AttachmentCount)
            {
                throw new InvalidDataException("De back-up is onvolledig of bevat een ongeldige bijlage.");
            }

            return new FullBackupSummary(manifest.CreatedAt, sessions.Count, clients.Count, templates.Count,
                intakeTemplates.Count, intakes.Count, naslag.Count, attachments.Count);
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("De gegevens in de back-up zijn beschadigd of ongeldig.", ex);
        }
    }

    private static T ReadJson<T>(ZipArchive archive, string name)
    {
        var entry = RequiredEntry(archive, name);
        if (entry.Length > 512L * 1024 * 1024)
            throw new InvalidDataException("Een bestand in de back-up is te groot.");
        using var input = entry.Open();
        return JsonSerializer.Deserialize<T>(input, JsonOptions) ??
               throw new InvalidDataException($"De gegevens in {name} zijn ongeldig.");
    }

    private static ZipArchiveEntry RequiredEntry(ZipArchive archive, string name) =>
        archive.GetEntry(name) ?? throw new InvalidDataException($"De back-up is onvolledig: {Path.GetFileName(name)} ontbreekt.");

    private static void Extract(ZipArchiveEntry entry, string destination)
    {
        using var input = entry.Open();
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
    }

    private static void WriteJsonEntry<T>(ZipArchive archive, string name, T value)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using var output = entry.Open();
        JsonSerializer.Serialize(output, value, JsonOptions);
    }

    private static bool IsManagedAttachment(string name) =>
        (name.StartsWith("recording-", StringComparison.OrdinalIgnoreCase) &&
         name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) ||
        (name.StartsWith("intake-recording-", StringComparison.OrdinalIgnoreCase) &&
         name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) ||
        name.StartsWith("naslag-resource-", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("audio-clip-", StringComparison.OrdinalIgnoreCase);
}
