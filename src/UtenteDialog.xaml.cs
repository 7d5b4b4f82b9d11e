using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ChatWPF
{
    /// <summary>
    /// Raccoglie i dati dell'utente: username e scelta dell'interfaccia di rete da utilizzare
    /// </summary>
    public partial class UtenteDialog : Window
    {
        public string NomeUtente
        {
            // Leading and trailing spaces are removed, the same trim the OK button uses to reject
            // blank names.
            get { return tbNomeUtente.Text.Trim(); }
        }

        public IPAddress IndirizzoIp
        {
            get{
                // A negative SelectedIndex means nothing is selected, which happens when no card
                // was found. Callers then get null.
                return cbIndirizzi.SelectedIndex < 0?null :((InfoIndirizzo)cbIndirizzi.SelectedValue).IndirizzoIP;
            }
        }

        public IPAddress Broadcast
        {
            get
            {
                // This is null under the same rule as IndirizzoIp, and it holds the broadcast
                // value computed for the chosen card.
                return cbIndirizzi.SelectedIndex < 0 ? null : ((InfoIndirizzo)cbIndirizzi.SelectedValue).Broadcast;
            }
        }

        public UtenteDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Calcola i dati delle interfacce di networking attive
        /// </summary>
        /// <returns></returns>
        private InfoIndirizzo[] IndirizziSchede()
        {
            var indirizzi = new List<InfoIndirizzo>();
            IPAddress indirizzo, mask;
            UInt32 ip, imask, broadBits;
            IPAddress broad;
            long numByteRicevuti;

            // Ripeterà il processo per ogni scheda di rete
            foreach (NetworkInterface scheda in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Ci interessano solo porte di rete WiFi e LAN
                if (! (scheda.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || scheda.NetworkInterfaceType == NetworkInterfaceType.Ethernet))
                    continue;
                // Si può avere più di un indirizzo per ogni scheda
                foreach (UnicastIPAddressInformation ipInfo in scheda.GetIPProperties().UnicastAddresses)
                {
                    // Solo indirizzi IPv4
                    if (ipInfo.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    indirizzo = ipInfo.Address;
                    mask = ipInfo.IPv4Mask;
                    // Calcoliamo il broadcast a partire da indirizzo e netmask
                    ip = BitConverter.ToUInt32(indirizzo.GetAddressBytes(), 0);
                    // IPv4Mask is read here on the assumption that the address is IPv4, which the
                    // family check just above guarantees.
                    imask = BitConverter.ToUInt32(mask.GetAddressBytes(), 0);
                    broadBits = ip | (~imask);
                    broad = new IPAddress(broadBits);
                    // Aggiungiamo il traffico in ingresso della scheda, per poter ordinare gli indirizzi
                    numByteRicevuti = scheda.GetIPv4Statistics().BytesReceived;
                    // A card with several IPv4 addresses adds one entry per address, and every
                    // entry carries the byte count of that card.
                    indirizzi.Add(new InfoIndirizzo { IndirizzoIP = indirizzo, NetMask = mask, Broadcast = broad, ByteRicevuti = numByteRicevuti });
                }
            }
            // Ritornati ordinati per traffico decrescente, in modo da proporli all'utente con la scheda più attiva in cima
            var lista = from elemento in indirizzi orderby elemento.ByteRicevuti descending select elemento;
            // Sorting is by received bytes, largest first. The first item then becomes the default
            // selection when the dialog loads.
            return lista.ToArray();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog and returns true to the caller of ShowDialog.
            DialogResult = true;
        }

        private void wndDatiUtente_Loaded(object sender, RoutedEventArgs e)
        {
            // Popoliamo la combobox con gli indirizzi disponibili
            foreach(InfoIndirizzo indirizzo in IndirizziSchede())
                cbIndirizzi.Items.Add(indirizzo);

            // Direttamente sul primo indirizzo
            if (cbIndirizzi.Items.Count > 0)
                cbIndirizzi.SelectedIndex = 0;
        }

        private void tbNomeUtente_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Non accettiamo nomi utente vuoti o composti di soli spazi vuoti
            btnOk.IsEnabled = tbNomeUtente.Text.Trim().Length > 0;
        }
    }
}
