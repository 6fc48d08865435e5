/*
 * Command-line example that takes an attachment path, a PFX path and its password, and drives one
 * Crypto instance through creating a document, filling its header and content, adding a recipient
 * and the attachment, signing and printing the results. Every call after CreateDocument is keyed
 * by the name it returned. Exit code 2 means a wrong argument count, 1 a failed attach or sign,
 * and 0 success.
 */
using System;
using GARRODEX;

namespace Example
{
    /// <summary>
    /// Creates a document, fills it, attaches a file, signs it with a PFX file and validates the signature.
    /// Usage: Example.exe attachment-file signer.pfx password
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: Example.exe attachment-file signer.pfx password");
                return 2;
            }

            Crypto crypto = new Crypto();
            string name = crypto.CreateDocument();
            crypto.SetDocInfoParameter(name, "header", "<p>Приказ № 1</p>");
            crypto.SetDocInfoParameter(name, "content", "<p>О введении электронного документооборота.</p>");
            crypto.AddRecipient(name, "ООО «Пример»", "Канцелярия", "Секретарь", "Иванов И. И.");
            // A nonzero result means failure, and the reason is then read from the same Crypto
            // instance.
            if (crypto.AddAttachment1(name, args[0]) != 0)
            {
                Console.Error.WriteLine("AddAttachment1: " + crypto.GetLastError());
                return 1;
            }

            string sigId = crypto.SignDocument2(name, args[1], args[2]);
            // An empty id means signing failed.
            if (sigId == "")
            {
                Console.Error.WriteLine("SignDocument2: " + crypto.GetLastError());
                return 1;
            }

            Console.WriteLine("Signature:   " + sigId);
            Console.WriteLine("Validation:  " + crypto.ValidateSignatures(name));
            // The attachment list is decoded from Base64 before it is printed.
            Console.WriteLine("Attachments: " + crypto.ConvertFromBase64String(crypto.GetAttachmentsList(name)));
            Console.WriteLine("Documents:   " + crypto.GetDocuments());
            return 0;
        }
    }
}
