/*
 * Reads an update-channel manifest from JSON, validates it and validates the optional launcher
 * entry it carries. Parse limits the input size, deserializes it with JavaScriptSerializer, turns
 * that serializer's ArgumentException and InvalidOperationException into InvalidDataException,
 * then calls Validate. Validate checks the fields, checks the package path and lowercases the
 * hash, then does the same for the launcher entry. Installation and ProgressState only hold data.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Web.Script.Serialization;

namespace TelnoVo.Launcher
{
    public sealed class Release
    {
        /// <summary>
        /// The manifest limit is 8192 bytes, the zip limit is 8 GiB and the launcher limit is 64
        /// MiB.
        /// </summary>
        public const int ManifestLimit = 8 * 1024;
        public const long MaximumZip = 8L * 1024L * 1024L * 1024L;
        public int schema { get; set; }
        public long revision { get; set; }
        public string version { get; set; }
        public string file { get; set; }
        public long bytes { get; set; }
        public string sha256 { get; set; }
        public LauncherRelease launcher { get; set; }

        public static Release Parse(string json)
        {
            // The size is counted in UTF-8 bytes rather than characters and is checked before any
            // deserialization work.
            if (Encoding.UTF8.GetByteCount(json) > ManifestLimit) {
                throw new InvalidDataException("O manifesto da atualização excede o tamanho permitido.");
            }
            Release value;
            try { value = new JavaScriptSerializer().Deserialize<Release>(json); }
            catch (ArgumentException) {
                throw new InvalidDataException("O manifesto da atualização é inválido.");
            }
            catch (InvalidOperationException) {
                throw new InvalidDataException("O manifesto da atualização é inválido.");
            }
            if (value == null) throw new InvalidDataException("O manifesto está vazio.");
            value.Validate();
            return value;
        }

        public void Validate()
        {
            // Revision must have at most ten digits, version must be 1 to 72 letters, digits,
            // spaces or ._()+-, and sha256 must be exactly 64 hex digits in either case.
            if (schema != 1 || revision < 1 || revision > 9999999999L ||
                string.IsNullOrWhiteSpace(version) || version.Length > 72 ||
                !Regex.IsMatch(version, @"\A[\p{L}\p{N} ._()+-]+\z") ||
                bytes <= 0 || bytes > MaximumZip || !Regex.IsMatch(sha256 ?? "", @"\A[0-9a-fA-F]{64}\z"))
                throw new InvalidDataException("O manifesto da atualização tem campos inválidos.");
            CheckPath(file, ".zip");
            // This runs only after the regex has passed, so sha256 is non-null here and is always
            // stored in lowercase.
            sha256 = sha256.ToLowerInvariant();
            if (launcher != null) launcher.Validate();
        }

        internal static void CheckPath(string file, string extension)
        {
            if (string.IsNullOrEmpty(file) || file.Length > 320 ||
                !file.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O nome do pacote de atualização é inválido.");
            // Every slash-separated segment must start with a letter or digit, so "a//b.zip",
            // "/b.zip" and "../b.zip" fail, while "stable/pkg-1.zip" passes.
            foreach (string segment in file.Split('/'))
                if (!Regex.IsMatch(segment, @"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,127}\z"))
                    throw new InvalidDataException("O pacote deve estar dentro do canal oficial.");
        }
    }

    public sealed class LauncherRelease
    {
        public const long Maximum = 64L * 1024L * 1024L;
        public string build { get; set; }
        public string file { get; set; }
        public long bytes { get; set; }
        public string sha256 { get; set; }

        public void Validate()
        {
            // Build must be two to four dot-separated numbers of up to four digits each, such as
            // "1.2.3".
            if (!Regex.IsMatch(build ?? "", @"\A[0-9]{1,4}(\.[0-9]{1,4}){1,3}\z") ||
                bytes <= 0 || bytes > Maximum || !Regex.IsMatch(sha256 ?? "", @"\A[0-9a-fA-F]{64}\z"))
                throw new InvalidDataException("O launcher anunciado no canal tem campos inválidos.");
            Release.CheckPath(file, ".exe");
            sha256 = sha256.ToLowerInvariant();
        }

        /// <summary>
        /// Number assumes Validate has already accepted build, because a null or malformed build
        /// would make the Version constructor throw.
        /// </summary>
        internal Version Number() { return Installer.Normalize(new Version(build)); }
    }

    public sealed class Installation
    {
        public Release release { get; set; }
        public string directory { get; set; }
        public long exeBytes { get; set; }
        public long pckBytes { get; set; }
    }

    internal sealed class ProgressState
    {
        public readonly string Message;
        public readonly double Fraction;
        public ProgressState(string message, double fraction)
        { Message = message; Fraction = fraction; }
    }
}
