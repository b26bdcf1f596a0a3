using System.Xml.Serialization;

namespace Data
{
    /// <summary>
    /// Raised to advance a progress indicator by one step.
    /// </summary>
    public delegate void IncProgress();
}
