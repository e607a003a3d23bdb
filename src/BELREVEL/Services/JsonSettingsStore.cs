/*
 * Loads and saves AppSettings as a DPAPI CurrentUser-encrypted file: an eight-byte ASCII marker
 * followed by the protected JSON. Load also accepts plain JSON without the marker, rewrites it
 * encrypted and upgrades any file below schema 2. Save writes a .tmp file, then replaces or moves
 * it into place, and zeroes the plaintext and ciphertext buffers afterwards.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using BELREVEL.Models;

namespace BELREVEL.Services
{
    public sealed class JsonSettingsStore
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("VRCNSET2");
        private readonly string _settingsPath;

        public JsonSettingsStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELREVEL", "settings.json")) { }

        public JsonSettingsStore(string settingsPath)
        {
            if (string.IsNullOrWhiteSpace(settingsPath)) throw new ArgumentException("设置文件路径不能为空。", "settingsPath");
            // The path is resolved once here, so a relative path is fixed against the working
            // directory at construction time.
            _settingsPath = Path.GetFullPath(settingsPath);
        }

        public AppSettings Load()
        {
            // A missing file gives defaults without writing anything.
            if (!File.Exists(_settingsPath)) return new AppSettings();
            byte[] fileBytes = File.ReadAllBytes(_settingsPath);
            // Any file not starting with the marker, including one shorter than eight bytes, is
            // parsed as plain JSON.
            bool encrypted = HasMagic(fileBytes);
            byte[] payload = null;
            byte[] bytes = null;
            AppSettings settings;
            try
            {
                payload = encrypted ? CopyPayload(fileBytes) : null;
                // Unprotect throws CryptographicException for data protected by another user;
                // App.OnStartup catches it and stops without overwriting the file.
                bytes = encrypted ? ProtectedData.Unprotect(payload, null, DataProtectionScope.CurrentUser) : fileBytes;
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AppSettings));
                using (MemoryStream stream = new MemoryStream(bytes)) { settings = (AppSettings)serializer.ReadObject(stream); }
            }
            finally
            {
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
                if (payload != null) Array.Clear(payload, 0, payload.Length);
            }
            // A file containing the JSON literal null deserializes to null and is rejected here.
            if (settings == null) throw new SerializationException("本机设置文件为空。");
            // A plain file at schema 2 is saved once to encrypt it. An encrypted schema-0 file is
            // migrated and saved. An encrypted schema-2 file is returned without writing.
            bool needsSave = !encrypted || settings.SchemaVersion < 2;
            if (settings.SchemaVersion < 2)
            {
                settings.MinimizeToTrayOnClose = true;
                settings.SchemaVersion = 2;
            }
            if (needsSave) Save(settings);
            return settings;
        }

        public void Save(AppSettings settings)
        {
            // Every save stamps version 2, whatever the caller set.
            settings.SchemaVersion = 2;
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath));
            string tempPath = _settingsPath + ".tmp";
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AppSettings));
            byte[] plaintext;
            using (MemoryStream memory = new MemoryStream()) { serializer.WriteObject(memory, settings); plaintext = memory.ToArray(); }
            byte[] encrypted = null;
            try
            {
                encrypted = ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
                using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(Magic, 0, Magic.Length);
                    stream.Write(encrypted, 0, encrypted.Length);
                    stream.Flush();
                }
                // File.Replace needs an existing destination, so the first save moves the temp
                // file instead.
                if (File.Exists(_settingsPath)) File.Replace(tempPath, _settingsPath, null); else File.Move(tempPath, _settingsPath);
            }
            finally
            {
                Array.Clear(plaintext, 0, plaintext.Length);
                if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                // After a successful replace or move the temp file is gone; after a failure it is
                // deleted and the existing settings file stays untouched.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }

        private static bool HasMagic(byte[] value)
        {
            if (value.Length < Magic.Length) return false;
            for (int index = 0; index < Magic.Length; index++) if (value[index] != Magic[index]) return false;
            return true;
        }

        private static byte[] CopyPayload(byte[] value)
        {
            // Only called after HasMagic succeeds, so the length is at least eight and the payload
            // size is never negative.
            byte[] payload = new byte[value.Length - Magic.Length];
            Buffer.BlockCopy(value, Magic.Length, payload, 0, payload.Length);
            return payload;
        }
    }
}
