using System;
namespace Data
{
    /// <summary>
    /// Wykorzystywany przez pobieranie z NBP
    /// </summary>
    internal interface IPobieranie
    {
        KontenerWalut Executor { get; }
        DateTime data_od { get; }
        DateTime data_do { get; }
        /// <summary>
        /// Returns 1 on success and 0 on failure.
        /// </summary>
        int Run();
    }
}
