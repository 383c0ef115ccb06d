// Stand-in for Revit's API (Autodesk.Revit.Exceptions and Autodesk.Revit.Attributes), for building
// and running the Schedule Link add-in here. Written from the add-in's calls; not Autodesk's code.
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    /// <summary>What a pick throws when the user presses Esc.</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }

    public class CentralModelException : ApplicationException
    {
        public CentralModelException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [System.AttributeUsage(System.AttributeTargets.Class, Inherited = true)]
    public sealed class TransactionAttribute : System.Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;

        /// <summary>Read by a host before it runs a command.</summary>
        public TransactionMode Mode { get; }
    }
}
