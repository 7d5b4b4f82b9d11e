/*
 * Runs a LAN chat window: peers find each other by UDP broadcast and trade text over TCP with the
 * peer selected in elenco. A dialog shown at initialization supplies the local name, address and
 * broadcast address, which Window_Loaded copies into Utility before starting both listeners and
 * broadcasting NUOVO. Peers answer NUOVO with a direct RISPOSTA. Both messages add or rename an
 * elenco entry keyed by IP address, and CHIUDI removes it. Incoming TCP text is shown under the
 * sender's name looked up in that list. Closing the window broadcasts CHIUDI and stops the
 * listeners.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;

namespace ChatWPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Built with the window, shown in Window_Initialized and read in Window_Loaded, so its
        /// values are filled in before Utility is set up.
        /// </summary>
        private UtenteDialog ug = new UtenteDialog();
        /// <summary>
        /// Works as an upsert keyed by IP address, so a repeated NUOVO or RISPOSTA from one host
        /// only changes its name and never adds a duplicate. Selecting index 0 when nothing is
        /// selected gives btnInvia_Click a target as soon as the first peer appears.
        /// </summary>
        void AggiungiNuovaInfo(string indirizzo, string utente)
        {
            bool trovato = false;

            foreach (var x in elenco.Items)
            {
                if ((x as Info).IndirizzoIP.Equals(indirizzo))
                {
                    (x as Info).NomeUtente = utente;
                    trovato = true;
                    break;
                }
            }

            if (!trovato) elenco.Items.Add(new Info() { IndirizzoIP = indirizzo, NomeUtente = utente });
            if (elenco.SelectedIndex < 0) elenco.SelectedIndex = 0;

            // Redraws the list so that an entry renamed in place shows its new name.
            elenco.Items.Refresh();
        }

        void RimuoviInfo(string indirizzo)
        {
            foreach (var x in elenco.Items)
            {
                if ((x as Info).IndirizzoIP.Equals(indirizzo))
                {
                    // The break right after Remove ends the loop before the changed collection is
                    // enumerated again.
                    elenco.Items.Remove(x);
                    break;
                }
            }
            elenco.Items.Refresh();
        }

        void Scrivi(string testo, SolidColorBrush colore)
        {
            // The count is taken before the suffix is added and includes any prefix: "TU: ciao"
            // has 8 characters and becomes "TU: ciao (8 caratteri)".
            testo += string.Format(" ({0} caratteri)", testo.Length);
            var para = new Paragraph(new Run(testo));
            para.Foreground = colore;
            para.Margin = new Thickness(3);
            rtbOutput.Document.Blocks.Add(para);
            rtbOutput.ScrollToEnd();
        }

        void ElaboraDatiRicevutiTcp(IPEndPoint ep, string msg)
        {
            string nomeUtente = null;
            foreach (var x in elenco.Items)
            {
                if ((x as Info).IndirizzoIP.Equals( ep.Address.ToString()))
                {
                    nomeUtente = (x as Info).NomeUtente;
                    break;
                }
            }

            // Text from an address not in elenco is still shown, under a placeholder name.
            if (nomeUtente == null) nomeUtente = "<Utente sconosciuto>";

            Scrivi(nomeUtente + ": " + msg, Brushes.Black);
        }

        /// <summary>
        /// Messages are "COMMAND|name" with the command case-insensitive; a missing name becomes an
        /// empty string and unknown commands are ignored, as are this instance's own broadcasts.
        /// </summary>
        void ElaboraDatiRicevutiUdp(IPEndPoint hostRemoto, string messaggio)
        {
            if (hostRemoto.Address.Equals(Utility.IndirizzoLocale)) return;
            string[] dati = messaggio.Split('|');
            string comando = dati.Length > 0 ? dati[0].ToUpper() : "";
            string utente = dati.Length > 1 ? dati[1] : "";

            if (comando.Equals("NUOVO"))
            {
                AggiungiNuovaInfo(hostRemoto.Address.ToString(), utente);
                // Replies straight to the newcomer with the local name, so it learns about this
                // instance without another broadcast.
                Utility.InviaMessaggioUdp(hostRemoto.Address, "RISPOSTA" + '|' + Utility.UtenteLocale);
            }
            else if (comando.Equals("RISPOSTA"))
            {
                AggiungiNuovaInfo(hostRemoto.Address.ToString(), utente);
            }
            else if (comando.Equals("CHIUDI"))
            {
                RimuoviInfo(hostRemoto.Address.ToString());
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Utility.UtenteLocale = ug.NomeUtente;
            Utility.IndirizzoLocale = ug.IndirizzoIp;
            Utility.Broadcast = ug.Broadcast;
            lbUtenteLocale.Content = string.Format("{0} ({1})", Utility.UtenteLocale, Utility.IndirizzoLocale);

            // Both listeners start before NUOVO is broadcast, so RISPOSTA replies can be received.
            // If initialization fails, the application shuts down.
            if (Utility.InizializzaListener())
            {
                Utility.AvviaListenerUdp(ElaboraDatiRicevutiUdp);
                Utility.AvviaListenerTcp(ElaboraDatiRicevutiTcp);
                Utility.InviaMessaggioUdp(Utility.Broadcast, "NUOVO|" + Utility.UtenteLocale);
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        private void btnInvia_Click(object sender, RoutedEventArgs e)
        {
            int posOggetto = elenco.SelectedIndex;
            // With no peer selected nothing is sent, and the typed text is kept.
            if (posOggetto < 0) return;
            Info info = elenco.Items[posOggetto] as Info;

            // The send is not awaited, so the blue echo below appears whatever the send's outcome.
            Utility.InviaMessaggioTcpAsync(IPAddress.Parse(info.IndirizzoIP), tbMessaggio.Text);

            Scrivi("TU: " + tbMessaggio.Text, Brushes.Blue);
            tbMessaggio.Text = "";
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            bool? ret = ug.ShowDialog();
            // Only an explicit false closes the window. A null result lets startup continue.
            if (ret != null && ret.Value == false)
            {
                Close();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // ListUdp being set shows the listeners were started. CHIUDI carries no name, and
            // receivers remove the sender by address alone.
            if (Utility.ListUdp != null)
            {
                Utility.InviaMessaggioUdp(Utility.Broadcast, "CHIUDI");
                Utility.ListUdp.Close();
            }

            if (Utility.ListTcp != null) Utility.ListTcp.Stop();
        }

        private void tbMessaggio_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Keeps Invia disabled while the box is empty, so empty messages are not sent.
            btnInvia.IsEnabled = (sender as System.Windows.Controls.TextBox).Text.Length > 0;
        }

        private void miRimuoviContenuto_Click(object sender, RoutedEventArgs e)
        {
            rtbOutput.Document.Blocks.Clear();
        }
    }
}
