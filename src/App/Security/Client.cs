using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace App.Security;

public static class UpdateChecker
{
    public static string DownloadBaseUrl = "https://ixvaTra.example/api/downloads/";

    public static async Task<(string FileName, byte[] FileBytes)?> CheckForUpdateAsync(string productName, Version currentVersion, bool forceUpdate = false) {
        var versionUri = new Uri(cw.Messages.CO() + productName + cw.Messages.Co());
        using var client = new HttpClient();

        var versionResponse = await client.GetAsync(versionUri);
        versionResponse.EnsureSuccessStatusCode();

        var versionText = await versionResponse.Content.ReadAsStringAsync();

        var latestVersion = Version.Parse(versionText);
        if (latestVersion > currentVersion || forceUpdate) {
            var fileUri = new Uri(cw.Messages.CO() + productName + cw.Messages.CP());
            var fileResponse = await client.GetAsync(fileUri);
            fileResponse.EnsureSuccessStatusCode();

            var fileBytes = await fileResponse.Content.ReadAsByteArrayAsync();
            var fileName = fileResponse.Content.Headers.ContentDisposition?.FileNameStar?.Trim('"');

            return (fileName, fileBytes);
        } else {
            return null;
        }
    }

    public static void InstallUpdate((string, byte[]) updateFile) {
        var tempDir = Path.GetFullPath(Path.GetTempPath());
        var tempFile = Path.GetFullPath(Path.Combine(tempDir, Path.GetFileName(updateFile.Item1)));
        if (!string.Equals(Path.GetDirectoryName(tempFile), Path.TrimEndingDirectorySeparator(tempDir), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(null, nameof(updateFile));
        File.WriteAllBytes(tempFile, updateFile.Item2);

        Process.Start(new ProcessStartInfo {
            UseShellExecute = true,
            FileName = tempFile,
            Arguments = cw.Messages.bI()
        });
        Environment.Exit(0);
    }
}

public static class Fingerprint
{
    [SupportedOSPlatform("windows")]
    private static class MachineIdProvider
    {
        private static HostEntry cachedId = HostEntry.Default;

        internal static HostEntry LoadOrCreateId() {
            if (cachedId == HostEntry.Default) {
                if (OperatingSystem.IsWindows()) {
                    using var key = Registry.LocalMachine.OpenSubKey(cw.Messages.Cp());
                    if (key != null) {
                        cachedId = new((string)key.GetValue(cw.Messages.BD()));
                    } else {

                        var hwid = HashText(ReadComponent1() + ReadComponent2() + ReadComponent3() + ReadComponent4() + ReadComponent5() + ReadComponent6());

                        cachedId = new(hwid);
                        using var created = Registry.LocalMachine.CreateSubKey(cw.Messages.Cp());
                        created.SetValue(cw.Messages.BD(), hwid);
                    }
                } else if (OperatingSystem.IsLinux()) {
                    using var proc = new Process {
                        StartInfo = new ProcessStartInfo {
                            FileName = cw.Messages.CQ(),
                            Arguments = cw.Messages.Cq(),
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    proc.Start();

                    var dbusMachineId = proc.StandardOutput.ReadToEnd();

                    proc.WaitForExit();
                    cachedId = new(HashText(dbusMachineId));
                }
            }
            return cachedId;
        }

        private static string HashText(string src) {
            var md5 = MD5.Create();
            var md5Hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(src));
            return ToHex(md5Hash);
        }

        private static string ToHex(byte[] bytes) {
            var hex = string.Empty;

            for (var i = 0; i < bytes.Length; i++) {
                var value = bytes[i];

                var x = value & 15;
                var y = (value >> 4) & 15;

                if (y > 9) {
                    hex += ((char)(y - 10 + 'A'));
                } else hex += (y.ToString());

                if (x > 9) {
                    hex += ((char)(x - 10 + 'A'));
                } else hex += (x.ToString());

                if (i + 1 != bytes.Length && (i + 1) % 2 == 0) hex += cw.Messages.bi();
            }
            return hex;
        }

        private static string QueryWmi(string src, string prop, string query) {
            var res = cw.Messages.aH();

            var mgtClass = new ManagementClass(src);
            foreach (var mgtObject in mgtClass.GetInstances()) {
                if (mgtObject[query].ToString() == cw.Messages.CR()) {
                    if (res?.Length == 0) {
                        try {
                            res = mgtObject[prop].ToString();
                            break;
                        } catch {
                        }
                    }
                }
            }
            return res;
        }

        private static string QueryWmi(string src, string prop) {
            var res = cw.Messages.aH();
            var mgtClass = new ManagementClass(src);
            foreach (var mgtObject in mgtClass.GetInstances().Cast<ManagementObject>()) {
                if (res == cw.Messages.aH()) {
                    try {
                        res = mgtObject[prop].ToString();
                        break;
                    } catch {
                    }
                }
            }
            return res;
        }

        private static string ReadComponent1() {
            var result = QueryWmi(cw.Messages.Cr(), cw.Messages.CS());
            if (result == cw.Messages.aH()) {
                result = QueryWmi(cw.Messages.Cr(), cw.Messages.BK());
                if (result == cw.Messages.aH()) {
                    result = QueryWmi(cw.Messages.Cr(), cw.Messages.Cs());
                }
            }
            return result;
        }

        private static string ReadComponent2() {
            return QueryWmi(cw.Messages.CT(), cw.Messages.Cs()) +
                QueryWmi(cw.Messages.CT(), cw.Messages.Ct()) +
                QueryWmi(cw.Messages.CT(), cw.Messages.e());
        }

        private static string ReadComponent4() {
            return QueryWmi(cw.Messages.CU(), cw.Messages.Cu()) +
                QueryWmi(cw.Messages.CU(), cw.Messages.CV());
        }

        private static string ReadComponent3() {
            return QueryWmi(cw.Messages.Cv(), cw.Messages.Cs()) +
                QueryWmi(cw.Messages.Cv(), cw.Messages.BK()) +
                QueryWmi(cw.Messages.Cv(), cw.Messages.CW());
        }

        private static string ReadComponent5() {
            return QueryWmi(cw.Messages.Cw(), cw.Messages.BK());
        }

        private static string ReadComponent6() {
            return QueryWmi(cw.Messages.CX(), cw.Messages.Cx(), cw.Messages.CY());
        }
    }

    public static HostEntry GetMachineIdentity() => MachineIdProvider.LoadOrCreateId();

    public static string ComputeFileHash(string src) {
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(src);
        var hash = md5.ComputeHash(stream);
        return BitConverter.ToString(hash).Replace(cw.Messages.bi(), cw.Messages.aH());
    }

    public readonly static string MachineName = Environment.MachineName;

    public static List<IPAddress> ResolveLocalAddresses(IPAddress ipAddr) {
        var result = new List<IPAddress>(1);
        if (!ipAddr.Equals(IPAddress.Any)) {
            result.Add(ipAddr);
        } else {
            var remoteHost = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var hostIp in remoteHost.AddressList) {
                if (hostIp.AddressFamily == AddressFamily.InterNetwork) {
                    result.Add(hostIp);
                }
            }
        }
        return result;
    }
}

[JsonConverter(typeof(PackageVersionJsonConverter))]
public class PackageVersion
{
    public const int WildcardRevision = -1;
    private readonly string baseName;
    private readonly bool isWildcard = false;
    private readonly int revision = 0;

    public bool IsWildcard() => isWildcard;

    public string GetBaseName() => baseName;

    public int GetRevision() => revision;

    public PackageVersion(string value) {
        var parts = value.Split('.');

        if (int.TryParse(parts[^1], out revision)) {
            baseName = string.Join(cw.Messages.bL(), parts.TakeWhile(x => !int.TryParse(x, out _)));
        } else if (parts[^1] == cw.Messages.bl()) {
            isWildcard = true;
            revision = WildcardRevision;
            baseName = string.Join(cw.Messages.bL(), parts.TakeWhile(x => x != cw.Messages.bl()));
        } else {
            revision = 0;
            baseName = value;
        }
    }

    public PackageVersion(string name, int revisionNumber) {
        baseName = name;
        revision = revisionNumber;
        if (revision == WildcardRevision) isWildcard = true;
    }

    public override string ToString() {
        return baseName + cw.Messages.bL() + (this.GetRevision() == WildcardRevision ? cw.Messages.bl() : this.GetRevision().ToString());
    }

    public static PackageVersion FromBytes(byte[] data) {
        var text = System.Text.Encoding.UTF8.GetString(data);
        return new PackageVersion(text);
    }

    public byte[] ToBytes() {
        return System.Text.Encoding.UTF8.GetBytes(ToString());
    }
}

public class PackageVersionJsonConverter : JsonConverter<PackageVersion>
{
    public override PackageVersion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        if (reader.TokenType == JsonTokenType.String) {
            var text = reader.GetString();
            return new PackageVersion(text);
        }

        throw new JsonException();
    }

    public override void Write(Utf8JsonWriter writer, PackageVersion value, JsonSerializerOptions options) {
        writer.WriteStringValue(value.ToString());
    }
}

public class AesCipher
{
    private readonly byte[] key;
    private readonly Aes aes;

    public AesCipher(byte[] keyBytes) {
        key = keyBytes;

        aes = Aes.Create();
        aes.GenerateIV();
    }

    public byte[] Encrypt(

        byte[] data
    ) {
        aes.GenerateIV();
        var padded = new byte[data.Length + 16];
        Array.Copy(data, 0, padded, 16, data.Length);

        using var buffer = new MemoryStream();
        using (var crypto = new CryptoStream(buffer, aes.CreateEncryptor(key, aes.IV), CryptoStreamMode.Write)) {
            crypto.Write(padded.AsSpan());
            crypto.FlushFinalBlock();

            return buffer.ToArray();
        }
    }

    public async Task<byte[]> EncryptAsync(byte[] data) {
        aes.GenerateIV();
        var padded = new byte[data.Length + 16];
        Array.Copy(data, 0, padded, 16, data.Length);

        using var buffer = new MemoryStream();
        using (var crypto = new CryptoStream(buffer, aes.CreateEncryptor(key, aes.IV), CryptoStreamMode.Write)) {
            await crypto.WriteAsync(padded.AsMemory());
            await crypto.FlushFinalBlockAsync();

            return buffer.ToArray();
        }
    }

    public byte[] EncryptText(string text) => Encrypt(System.Text.Encoding.UTF8.GetBytes(text));

    public byte[] Decrypt(byte[] data) {
        using var buffer = new MemoryStream();
        using (var crypto = new CryptoStream(buffer, aes.CreateDecryptor(key, aes.IV), CryptoStreamMode.Write)) {
            crypto.Write(data.AsSpan());
            crypto.FlushFinalBlock();

            return buffer.ToArray()[16..];
        }
    }

    public async Task<byte[]> DecryptAsync(byte[] data) {
        using var buffer = new MemoryStream();
        using (var crypto = new CryptoStream(buffer, aes.CreateDecryptor(key, aes.IV), CryptoStreamMode.Write)) {
            await crypto.WriteAsync(data.AsMemory());
            await crypto.FlushFinalBlockAsync();

            return buffer.ToArray()[16..];
        }
    }

    public string DecryptText(byte[] data) => System.Text.Encoding.UTF8.GetString(Decrypt(data));

    public async Task<string> DecryptTextAsync(byte[] data) {
        var encoding = System.Text.Encoding.UTF8;
        var decrypted = await DecryptAsync(data);
        return encoding.GetString(decrypted);
    }
}
