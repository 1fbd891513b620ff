/*
 * Finds a certificate in the current user's personal store whose hash string matches the given
 * hash, after reducing that hash to uppercase hex digits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace EvvaLix.NiP.Client
{
    class CertificateStore
    {
        internal static X509Certificate2 GetCertificate(string crtHash)

        {

            if (string.IsNullOrEmpty(crtHash)) return null;

            StringBuilder clean = new StringBuilder(crtHash.ToUpper().Trim());

            for (int i = 0; i < clean.Length; i++)

            {

                if ("0123456789ABCDEF".IndexOf(clean[i]) <= -1)

                {

                    clean.Remove(i, 1);

                    // Step back so the character shifted into position i is checked too; for
                    // example, "ab: cd" becomes "ABCD".
                    i--;

                }

            }

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            store.Open(OpenFlags.MaxAllowed);

            X509Certificate2Enumerator Enumerator = store.Certificates.GetEnumerator();

            while (Enumerator.MoveNext())

            {

                X509Certificate2 currentCert = Enumerator.Current;

                // The comparison is exact, so it depends on the uppercase, separator-free form
                // built above.
                if (currentCert.GetCertHashString() == clean.ToString()) return currentCert;

            }

            // Null means no certificate matched.
            return null;

        }

    }
}
