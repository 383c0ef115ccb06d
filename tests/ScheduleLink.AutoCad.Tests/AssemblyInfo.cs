// The AutoCAD stand-in is one application with one set of documents and system variables, as
// AutoCAD is, so the tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
