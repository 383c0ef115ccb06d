namespace ScheduleLink.Core.WriteBack
{
    /// <summary>
    /// Why a write-back was refused. Every one of these is a hard refusal:
    /// nothing is saved, nothing is replaced, and the workbook is untouched.
    /// Each has a plain-language message (never C#/XML text) and a recovery
    /// direction, as spec §7 requires. <see cref="TransactionSummary.Message"/>
    /// is the message for the first of these in edit order.
    /// </summary>
    /// <remarks>
    /// **Every constructed refusal must be reachable from at least one current
    /// call site** (spec §7), and the UI's presentation layer maps each one to
    /// its own held message rather than to the bare status. Neither lives in
    /// this assembly, which is .NET-Framework-targeted and reaches no call
    /// site; what exists here is a declared constructor-argument contract on
    /// the entry point, and a source scan that compares *this declaration's*
    /// members against that contract — exactly equal, not a superset. A scan of
    /// the entry point's own body cannot detect a new refusal member, because
    /// the existing ones are already reachable from it; and a scan that accepts
    /// extra declarations leaves the "additions update the UI in the same
    /// change" rule to reviewer memory. Retiring a refusal therefore means
    /// editing this declaration, which fails the gate until the contract and
    /// every presentation site agree (the first such change kept cell-merge as
    /// an honest diagnostic and removed the constructed AMBIGUOUS_HEADER
    /// name).
    /// </remarks>
    public enum WriteBackRefusal
    {
        /// <summary>
        /// FileMissing, FileChanged, FileOpenInOffice, FileInUse and FileReadOnly refuse based on
        /// the destination file's state before any cell is checked.
        /// </summary>
        FileMissing,
        FileChanged,
        FileOpenInOffice,
        FileInUse,
        FileReadOnly,
        UnsupportedFile,
        /// <summary>
        /// FormulaCell guards a single formula cell; a cell inside a formula range is FormulaRange
        /// instead.
        /// </summary>
        FormulaCell,
        TableHeaderCell,
        /// <summary>
        /// NonFiniteNumber, WouldChangeCellType and InvalidValue refuse based on the value typed
        /// for the cell.
        /// </summary>
        NonFiniteNumber,
        WouldChangeCellType,
        InvalidValue,
        /// <summary>
        /// A constructed OOXML <c>mergeCell</c> sits on a cell the edit touches.
        /// Distinct from the economics of a merge touching the notes area, which
        /// the placement fold already adapts around. The stamp activation and
        /// reset predicates still test the box's full footprint before
        /// confirming; this is the host read-back gate, and the two must not be
        /// conflated.
        /// </summary>
        MergedCell,
        /// <summary>
        /// MissingCellReferences, NotesLayout and RowsInUse refuse based on the sheet's cells and
        /// layout.
        /// </summary>
        MissingCellReferences,
        NotesLayout,
        RowsInUse,
        /// <summary>
        /// The workbook opened read-only because its protection record is
        /// malformed or spoofs a save (<see cref="MalformedProtectionRead"/>).
        /// A refusal, not a diagnostic: opening read-only is the declared
        /// posture, so letting a malformed record force it would deny write-back
        /// by corruption — which is not what the protection test does, because
        /// it runs after the posture is chosen. The refusal still occurs before
        /// any save, so a production host can never write the workbook.
        /// </summary>
        ProtectedContent,
        /// <summary>The save patch or its rebuilt archive failed the destination
        /// acceptance gate: the host refuses without touching the original file.
        /// See <see cref="WriteRollback.AcceptedDestinationHandedBack"/> for what
        /// is kept when the rename itself succeeded — a state in which the file
        /// at the path will not pass this gate on re-read.</summary>
        ValidationFailed,
        /// <summary>
        /// A target cell lies within a formula <em>range</em> — an array
        /// formula, a shared formula's master footprint (`si` with
        /// `ref="B3:D4"`), or a data table. 3.2.14 focused on table headers;
        /// the named ranges of 3.2.1 exposed it. Changing any one cell of
        /// such a range silently changes every result it contributes, so a
        /// value write stops with a plain-language message rather than
        /// bypassing the safety the header path introduced (dossier P34).
        /// A master drag inside a wider phantom does not re-raise: only the
        /// folded master is gated.
        /// </summary>
        FormulaRange,
        /// <summary>The worksheet is protected (<c>sheetProtection</c>).
        /// <c>editObjects</c> lifts object protection only — a pass-through
        /// attribute with no semantic claim, which is why the flag is allowed
        /// (see <c>ScheduleLink.Addin/SHEET_PROTECTION_FLAG.md</c>); every
        /// other protected cell action makes the sheet indistinguishable from
        /// unprotected and the edit is refused before it is constructed
        /// (dossier P35).</summary>
        ProtectedSheet,
        /// <summary>A fractional value whose canonical shortest representation
        /// matches the format's shortest admissible decimal candidate, so the
        /// value round-trips by default display. <c>0</c> and <c>0.0</c> alike:
        /// no typed field either confirms or rejects a match, and above all the
        /// safe default must not change what a same-value save writes
        /// (dossier P98 class B).</summary>
        AmbiguousNumber,
        /// <summary>The workbook opened under a password: the recovery host re-opens
        /// it read-only and forbids the edit (spec §7).</summary>
        PasswordToModify
    }
}
