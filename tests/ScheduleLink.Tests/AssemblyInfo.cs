// The Revit tests change process-wide state (the licence check, the settings and log folder), so
// the test classes take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
