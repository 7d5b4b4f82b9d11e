namespace ChatWPF
{
    /// <summary>
    /// Classe da porre in binding con la lista degli utenti per mostrare informazioni esaustive
    /// </summary>
    public class Info
    {
        public string IndirizzoIP { get; set; }
        public string NomeUtente { get; set; }

        public override string ToString()
        {
            return string.Format("{0} ({1})", NomeUtente, IndirizzoIP);
        }

    }
}
