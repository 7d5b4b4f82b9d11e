using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ChatWPF
{
    public static class Utility
    {
        /// <summary>
        /// Porta usata per l'ascolto (listener) UDP e TCP, e sulla quale vengono inviati i dati
        /// </summary>
        private const int portaServer = 4200;
        /// <summary>
        /// Interfaccia per l'ascolto TCP
        /// </summary>
        public static TcpListener ListTcp { get; set; }
        /// <summary>
        /// Interfaccia per l'ascolto UDP
        /// </summary>
        public static UdpClient ListUdp { get; set; }

        #region Info sulla connessione in uso
        /// <summary>
        /// Username dell'utente locale
        /// </summary>
        public static string UtenteLocale { get; set; }
        /// <summary>
        /// Indirizzo IP del terminale locale
        /// </summary>
        public static IPAddress IndirizzoLocale { get; set; }
        /// <summary>
        /// Broadcast locale
        /// </summary>
        public static IPAddress Broadcast { get; set; }
        #endregion
        /// <summary>
        /// Inizializza l'ascolto su TCP e UDP
        /// </summary>
        /// <returns></returns>
        public static bool InizializzaListener()
        {
            bool errore = false;
            try
            {
                // 1) UDP, per l'invio in broadcast dei messaggi di presenza
                ListUdp = new UdpClient(portaServer);
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Impossibile avviare la comunicazione UDP. Verificare che non siano attive altre istanze del programma.", "Errore fatale", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                errore = true;
            }

            // TCP is tried only if the UDP socket opened, since both use the same port.
            if (!errore)
            {
                // Si accetta da qualunque IP, ma solo sull'interfaccia scelta
                try
                {
                    // IndirizzoLocale must be set before this call, because it decides which card
                    // the listener binds to.
                    ListTcp = new TcpListener(IndirizzoLocale, portaServer);
                    // coda di 30 connessioni
                    ListTcp.Start(30);
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show("Impossibile avviare la comunicazione TCP. Verificare che non siano attive altre istanze del programma.", "Errore fatale", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    errore = true;
                }
            }
            // Releases whichever listener was opened, so a failed start leaves both properties
            // null rather than half-initialized.
            if (errore)
            {
                if (ListUdp != null)
                {
                    ListUdp.Close();
                    ListUdp = null;
                }
                if (ListTcp != null)
                {
                    ListTcp.Stop();
                    ListTcp = null;
                }
            }
            return !errore;
        }

        /// <summary>
        /// Avvio del ciclo di ascolto per il protocollo TCP
        /// </summary>
        /// <param name="azione"></param>
        public static async void AvviaListenerTcp(Action<IPEndPoint, string> azione)
        {
            bool finito = false;
            while (!finito)
            {
                try
                {
                    // Closing or stopping ListTcp makes the pending accept throw
                    // ObjectDisposedException, which is the only way out of this loop.
                    var client = await ListTcp.AcceptTcpClientAsync();
                    using (var stream = client.GetStream())
                    {
                        // 4Kb dovrebbero essere sufficienti per contenere qualsiasi messaggio
                        byte[] buffer = new byte[4096];
                        int letti;
                        // I byte ricevuti saranno restituiti come stringa in formato UTF-8
                        int totLetti = 0;
                        do
                        {
                            // Each read appends at offset totLetti. The loop ends only when the
                            // sender closes the connection and the read returns 0.
                            letti = await stream.ReadAsync(buffer, totLetti, buffer.Length - totLetti);
                            // The pause runs after every read, including the final zero-byte read
                            // that ends the loop. It gives the sender time to deliver the rest of
                            // the message before the next read.
                            System.Threading.Thread.Sleep(100);
                            totLetti += letti;
                        } while (letti > 0);
                        // Passiamo all'azione l'indirizzo del mittente e il messaggio ricevuto
                        IPEndPoint indirizzo = (IPEndPoint)client.Client.RemoteEndPoint;
                        string messaggio = Encoding.UTF8.GetString(buffer, 0, totLetti);
                        azione(indirizzo, messaggio);
                    }
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is SocketException)
                {
                    // A sender that resets the connection mid-message loses that message; listening goes on.
                }
                catch (ObjectDisposedException)
                {
                    finito = true;
                }
            }
        }

        /// <summary>
        /// Avvio del ciclo di ascolto non bloccante per il protocollo UDP
        /// </summary>
        /// <param name="azione"></param>
        public static async void AvviaListenerUdp(Action<IPEndPoint, string> azione)
        {
            bool finito = false;
            while (!finito)
            {
                try
                {
                    // The loop ends only when ListUdp is closed and the pending receive throws
                    // ObjectDisposedException. Any other exception leaves this async void method.
                    var ricevuto = await ListUdp.ReceiveAsync();
                    // Passiamo all'azione l'indirizzo del mittente e il messaggio ricevuto
                    IPEndPoint indirizzo = ricevuto.RemoteEndPoint;
                    // The whole datagram is decoded as UTF-8 text, and one datagram makes one
                    // message.
                    string messaggio = Encoding.UTF8.GetString(ricevuto.Buffer);
                    azione(indirizzo, messaggio);

                }
                catch (ObjectDisposedException)
                {
                    finito = true;
                }
            }
        }

        /// <summary>
        /// Invia il datagramma (non quietanzato)
        /// </summary>
        /// <param name="destinatario"></param>
        /// <param name="messaggio"></param>
        public static void InviaMessaggioUdp(IPAddress destinatario, string messaggio)
        {
            try
            {
                using (var Sender = new UdpClient())
                {
                    // Presence messages go to the subnet broadcast address, which needs this permission.
                    Sender.EnableBroadcast = true;
                    byte[] buffer =  Encoding.UTF8.GetBytes(messaggio);
                    // The destination port is the same fixed port every instance listens on.
                    Sender.Send(buffer, buffer.Length, new IPEndPoint(destinatario, portaServer));
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Errore nell'invio dei dati UDP", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Invia il messaggio via TCP (quietanzato). Asincrono per non bloccare la GUI
        /// </summary>
        /// <param name="destinatario"></param>
        /// <param name="messaggio"></param>
        public static async void InviaMessaggioTcpAsync(IPAddress destinatario, string messaggio)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // The connection goes to the same fixed port that every instance's TCP
                    // listener uses.
                    await client.ConnectAsync(destinatario, portaServer);
                    using (var stream = client.GetStream())
                    {
                        byte[] byteMessaggio = Encoding.UTF8.GetBytes(messaggio);
                        // The message has no length prefix. The receiver finds its end when this
                        // stream is disposed and the connection closes.
                        await stream.WriteAsync(byteMessaggio, 0, byteMessaggio.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                // This method is async void, so its errors cannot reach the caller and are
                // reported only through this box.
                System.Windows.MessageBox.Show(ex.Message, "Errore nell'invio dei dati TCP", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

    }

}
