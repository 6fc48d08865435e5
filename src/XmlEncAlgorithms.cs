using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace GARRODEX
{
    /// <summary>
    /// Регистрация алгоритма AES-256 XML Encryption: CryptoConfig в Mono, в отличие от .NET Framework,
    /// не сопоставляет ему класс, и EncryptedXml.DecryptDocument не находит симметричный алгоритм.
    /// </summary>
    internal static class XmlEncAlgorithms
    {
        [ModuleInitializer]
        internal static void Register()
        {
            if (CryptoConfig.CreateFromName(EncryptedXml.XmlEncAES256Url) == null)
            {
                CryptoConfig.AddAlgorithm(typeof(RijndaelManaged), EncryptedXml.XmlEncAES256Url);
            }
        }
    }
}
