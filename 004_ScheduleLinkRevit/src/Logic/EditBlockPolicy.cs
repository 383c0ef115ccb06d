using Autodesk.Revit.DB;

namespace ScheduleLink.Revit.Logic;

/// <summary>
/// Why an element cannot be edited in a shared model: somebody else holds it, or the central
/// file has it changed or deleted since it was last synchronized.
/// </summary>
public enum EditBlock { OwnedByOtherUser, UpdatedInCentral, DeletedInCentral }

/// <summary>
/// None means no failure; the other values rise in severity from Warning to DocumentCorruption.
/// </summary>
public enum FailureKind { None, Warning, Error, DocumentCorruption }
