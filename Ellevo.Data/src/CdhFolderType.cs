using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Type of Cdh folder.
    /// </summary>
    public enum CdhFolderType
    {
        /// <summary>
        /// Undefined.
        /// </summary>
        None = 0,

        /// <summary>
        /// Root for all symbols.
        /// </summary>
        Root = 1,

        /// <summary>
        /// Category, e.g. Equites, Commodities, etc.
        /// </summary>
        Category = 2,

        /// <summary>
        /// Dashboard.
        /// </summary>
        Dashboard = 3,

        /// <summary>
        /// Data Guide level for symbols, e.g. CL.
        /// </summary>
        DgSymbol = 4,
        
        /// <summary>
        /// Exchange level for symbols, e.g. CLX9.
        /// </summary>
        ChSymbol = 5,

        /// <summary>
        /// Generic folders on all other levels.
        /// </summary>
        Folder = 6,
    }
}
