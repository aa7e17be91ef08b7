/*
 * Declares the operations a payment-terminal controller offers: open and close a session, run
 * transactions and administration, send raw messages, and read one tag from a buffer.
 */
namespace FENSAREX.BAXI
{
    interface Baxi
    {
        int Open();
        int Close();
        bool IsOpen();
        /// <summary>
        /// Dispose is declared here directly, and Baxi does not extend IDisposable, so a using
        /// statement cannot be applied to a Baxi reference.
        /// </summary>
        void Dispose();
        int Administration(AdministrationArgs args);
        int TransferAmount(TransferAmountArgs args);
        int SendTLD(SendTldArgs args);
        int SendJson(SendJsonArgs args);
        int TransferCardData(TransferCardDataArgs args);
        int BiBAdministration(BiBAdministrationArgs args);
        int BiBTransaction(BiBTransactionArgs args);
        bool GetTLDTag(byte[] wantedTldTag, byte[] tldBuffer, out byte[] wantedTldTagValue);
        string GetFirstPairedCompanionAddress();
        bool ActivateCompanion(string address);
    }
}
