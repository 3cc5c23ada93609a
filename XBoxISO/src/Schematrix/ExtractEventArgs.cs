using System;

namespace Schematrix
{
    /// <summary>
    /// Argument types of the handlers in ExtractHelper.cs; nothing raises them yet.
    /// </summary>
    public class DataAvailableEventArgs : EventArgs { }

    public class ExtractionProgressEventArgs : EventArgs { }

    public class MissingVolumeEventArgs : EventArgs { }

    public class NewFileEventArgs : EventArgs { }

    public class NewVolumeEventArgs : EventArgs { }

    public class PasswordRequiredEventArgs : EventArgs { }
}
