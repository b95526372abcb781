using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using CALRIZO.GenerarXmlFirmas;
using System.Windows.Forms;

namespace CALRIZO.DAO {
    public class CertificadoDigi {
        // Método para buscar el certificado por su Subject Name
        public X509Certificate2 BuscarCertificado(string subjectName) {
            // Abrir el almacén de certificados del usuario
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try {
                store.Open(OpenFlags.ReadOnly);
                // Buscar el certificado por su Subject Name
                X509Certificate2Collection collection =
                    store.Certificates.Find(X509FindType.FindBySubjectName,
                                             subjectName, false);
                // Lookup passes false, so expired or untrusted certificates also match. With
                // several matches the first is returned, and null when none match.
                if (collection.Count == 0)
                    return null;
                else
                    return collection[0];
            } finally {
                // Runs even when Find throws, so the store is always closed.
                store.Close();
            }
        }
    }
}
