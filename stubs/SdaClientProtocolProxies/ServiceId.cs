// Replaces the maker's SdaClientProtocolProxies.ServiceId: a connector id such as SD-YYYYYYYF-CV2X9ZEQ-5G.
using System;
using System.Text.RegularExpressions;

namespace SdaClientProtocolProxies
{
    public class ServiceId
    {
        private static readonly Regex IdPattern = new Regex("^[A-Z0-9]{2}-[A-Z0-9]{8}-[A-Z0-9]{8}-[A-Z0-9]{2}$", RegexOptions.IgnoreCase);

        public ServiceId(string id) : this(id, false)
        {
        }

        /// <summary>
        /// A trusted id (from the portal, or the designer's sample) is taken without a check.
        /// </summary>
        public ServiceId(string id, bool trusted)
        {
            if (!trusted && !IsValidId(id))
            {
                throw new FormatException("'" + id + "' is no valid connector id");
            }
            Id = id.ToUpperInvariant();
        }

        public string Id { get; }

        public static bool IsValidId(string id)
        {
            return id != null && IdPattern.IsMatch(id);
        }

        public override string ToString() => Id;

        public override bool Equals(object obj) => obj is ServiceId other && other.Id == Id;

        public override int GetHashCode() => Id.GetHashCode();
    }
}
