using System;
using System.Collections.Generic;

namespace SystemLibrary
{
    /// <summary>
    /// The registration codes of a product, filled by the product's own subclass.
    /// </summary>
    public class ProductRegisterCodes
    {
        /// <summary>
        /// Codes are the keys and are matched ignoring case. The int values are not read here.
        /// </summary>
        protected Dictionary<string, int> m_productGuids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Is the code one of the product's registration codes.
        /// </summary>
        public bool IsValidCode(string code)
        {
            // A null code is rejected and surrounding white space is ignored, so " abc " matches
            // "ABC".
            return code != null && m_productGuids.ContainsKey(code.Trim());
        }
    }
}
