using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace GARRODEX
{
    /// <summary>
    /// Сортировка коллекции сертификатов: в .NET Framework X509Certificate2Collection не является IEnumerable&lt;X509Certificate2&gt;.
    /// </summary>
    internal static class X509Certificate2CollectionExtensions
    {
        public static IOrderedEnumerable<X509Certificate2> OrderByDescending<TKey>(this X509Certificate2Collection certificates, Func<X509Certificate2, TKey> keySelector)
        {
            return certificates.Cast<X509Certificate2>().OrderByDescending(keySelector);
        }
    }
}
