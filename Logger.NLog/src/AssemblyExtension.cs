/*
 * Reads the trademark and product strings from an assembly's attributes, for use as log folder
 * names; both public methods share one generic attribute lookup and throw ArgumentNullException,
 * named after the local variable, when the value is empty.
 */
using System;
using System.Reflection;

namespace Logger.NLog
{
    internal static partial class AssemblyExtension
    {
        public static string GetTrademark(this Assembly asm)
        {
            var trademark =
                GetAttribute<AssemblyTrademarkAttribute>(asm)
                    .Trademark;
            if (String.IsNullOrEmpty(trademark))
                throw new ArgumentNullException(nameof(trademark));
            return trademark;
        }

        public static string GetProductName(this Assembly asm)
        {
            var productName =
                GetAttribute<AssemblyProductAttribute>(asm)
                    .Product;
            if (String.IsNullOrEmpty(productName))
                throw new ArgumentNullException(nameof(productName));
            return productName;
        }

        /// <summary>
        /// Returns null when the assembly carries no attribute of type T.
        /// </summary>
        private static T GetAttribute<T>(Assembly asm) where T : Attribute
            => asm.GetCustomAttribute<T>();
    }
}
