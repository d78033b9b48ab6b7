/*
 * Wraps a 39-character host string as an immutable value with ordinal value equality, JSON
 * handling through LabelJsonConverter, and a UTF-8 byte round trip in which FromBytes passes its
 * decoded text back through the same constructor check.
 */
using System;
using System.Text;
using System.Text.Json.Serialization;
using cw;

namespace App.Security
{
    /// <summary>
    /// HostEntry類型實現了IEquatable，用於儲存IPv6主機地址，字串必為完整格式（39個字元），如:"XXXX:XXXX:XXXX:XXXX:XXXX:XXXX:XXXX:XXXX"
    /// </summary>
    [JsonConverter(typeof(App.Records.LabelJsonConverter))]
    public readonly struct HostEntry : IEquatable<HostEntry>
    {
        [JsonInclude]
        public readonly string Value;
        [JsonConstructor]
        public HostEntry(string value)
        {
            ArgumentNullException.ThrowIfNull(value, Messages.Bq());
            // Only the character count is checked, not the colon layout or hex digits, so any
            // 39-character string is accepted.
            if (value.Length != 39) throw new FormatException(Messages.bJ());
            this.Value = value;
        }
        public byte[] ToBytes() => Encoding.UTF8.GetBytes(this.Value);
        public static HostEntry FromBytes(byte[] bytes)
        {
            ArgumentNullException.ThrowIfNull(bytes, Messages.bj());
            // Byte count is checked before decoding; if 39 bytes hold multi-byte UTF-8, the
            // decoded string is shorter and the constructor throws FormatException.
            if (bytes.Length != 39) throw new FormatException(Messages.bK());
            return new HostEntry(Encoding.UTF8.GetString(bytes));
        }
        public override bool Equals(object obj) => obj is HostEntry other && Equals(other);
        public override string ToString() => this.Value;
        public override int GetHashCode() => this.Value.GetHashCode();
        /// <summary>
        /// String == is ordinal and case-sensitive, so entries differing only in letter case are
        /// unequal.
        /// </summary>
        public bool Equals(HostEntry other) => this.Value == other.Value;
        public static bool operator ==(HostEntry left, HostEntry right) => left.Equals(right);
        public static bool operator !=(HostEntry left, HostEntry right) => !(left == right);
        public static implicit operator string(HostEntry entry) => entry.ToString();
        /// <summary>
        /// Built through the constructor, so a Messages.bk() value that is not 39 characters makes
        /// type initialization throw.
        /// </summary>
        public static readonly HostEntry Default = new HostEntry(Messages.bk());
        /// <summary>
        /// The all-zero entry that stands for any host; equal to <see cref="Default"/>.
        /// </summary>
        public static readonly HostEntry Any = Default;
    }
}
