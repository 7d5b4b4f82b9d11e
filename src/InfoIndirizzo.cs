/*
 * Holds one IPv4 address of a network interface, with its netmask, broadcast and received byte
 * count, and formats them as a label.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace ChatWPF
{
    class InfoIndirizzo
    {
        public IPAddress IndirizzoIP { get; set; }
        public IPAddress NetMask { get; set; }
        public IPAddress Broadcast { get; set; }
        /// <summary>
        /// Bytes received by the whole interface, used to sort addresses so the busiest comes
        /// first.
        /// </summary>
        public long ByteRicevuti { get; set; }
        public override string ToString()
        {
            return string.Format("{0} (Netmask {1}; broadcast {2})", IndirizzoIP, NetMask, Broadcast);
        }

    }
}
