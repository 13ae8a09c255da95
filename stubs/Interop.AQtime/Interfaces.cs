// Stand-in for the profiler's COM interop assembly, which can't be had here: only the types and
// members that the extension calls, with the signatures that its calls need. See the README.
using System;
using System.Runtime.InteropServices;

[assembly: ComVisible(true)]

namespace Interop.AQtime
{
    /// <summary>
    /// Types of the columns of the profiler's result tables.
    /// </summary>
    public enum AQ_TABLE_COLUMN_TYPE
    {
        aqctInt,
        aqctFloat,
        ctPercent,
        AQ_TABLE_COLUMN_TYPE_BOOLEAN,
        AQ_TABLE_COLUMN_TYPE_BITMAP,
        AQP_TCI_BMPFILENAME
    }

    /// <summary>
    /// What the profiler does with a browse object made current.
    /// </summary>
    public enum AQ_BROWSE_OBJECT_ACTION_TYPE
    {
        actShowCurrentObjectOnly
    }

    /// <summary>
    /// One column of a result table, as the schema hands it out through a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct AQ_TABLE_COLUMN_INFO
    {
        public string Caption;
        public AQ_TABLE_COLUMN_TYPE ColumnType;
        public Guid Key;
    }

    /// <summary>
    /// The profiler's manager of managers.
    /// </summary>
    [Guid("921204E2-99AE-4F61-84CB-65F99BBAEB21")]
    public interface IaqBaseManager
    {
        /// <summary>
        /// Returns the manager that implements the interface with the given IID.
        /// </summary>
        object get_Managers(Guid iid);
    }

    [Guid("2841F4B3-B60A-4321-B394-E148A6B16E86")]
    public interface IaqDataSchema
    {
    }

    [Guid("0FC2D33A-8BC8-4B1C-9315-F2FE15011A91")]
    public interface IaqTableDataSchema : IaqDataSchema
    {
    }

    [Guid("54E0CDBA-F456-418E-98C7-DD0159C944AD")]
    public interface IaqTableDataSchema_Fix
    {
        string GetCaption();
        int GetColumnCount();

        /// <summary>
        /// Returns a pointer to the AQ_TABLE_COLUMN_INFO of the column.
        /// </summary>
        IntPtr GetColumns(int index);
    }

    /// <summary>
    /// A result table whose rows belong to lines of one source file.
    /// </summary>
    [Guid("0A4AEDE8-A6CF-4D47-BD38-F54B1F9C2651")]
    public interface IaqSourceFileProvider
    {
        int GetRowCount();

        /// <summary>
        /// Returns the 1-based source line of the row.
        /// </summary>
        int GetSourceLine(int row);
        IaqDataSchema GetSchema();
        IaqBrowseObject GetBrowseObject(int row);
        IaqMetaProvider GetMetaProvider();
    }

    [Guid("10CE5286-B5C2-4740-9C39-0BDBDDA49F7C")]
    public interface IaqTableDataProvider_Fix
    {
        IaqDataSchema GetSchema();
        object GetValue(int row, int column);
    }

    [Guid("2C5B8F3D-1416-4398-9626-BA2E25592B39")]
    public interface IaqBrowseObject
    {
        string GetMoniker();
    }

    [Guid("5376ECB3-3604-49D4-A953-2ED56333AB0B")]
    public interface IaqMetaProvider
    {
        void SetCurrentBrowseObject(IaqBrowseObject browseObject, AQ_BROWSE_OBJECT_ACTION_TYPE action, ref Guid eventId);
    }

    [Guid("7E7895D9-69A6-4999-B4DE-52FE77ABAC4A")]
    public interface IaqDbgSymbolManager
    {
        object GetSymbolByMoniker(string moniker);
    }

    [Guid("331E67A9-E22A-4145-B08A-AAD7E6878D43")]
    public interface IaqDbgRoutine
    {
        /// <summary>
        /// Writes up to count 1-based line numbers, as 32-bit integers, to the buffer at address
        /// buffer, and returns in retCount how many it wrote; a count of 0 returns the number of
        /// lines alone.
        /// </summary>
        void GetLines(int count, out int retCount, uint buffer);
    }

    [Guid("EF80C7B1-94A9-4305-8511-1CBCDD225A45")]
    public interface IaqViews
    {
        IaqOptionsNode GetOptionsByKey(Guid key);
    }

    [Guid("F516D685-611A-4693-A3C9-A0B3D4ECF9F1")]
    public interface IaqOptionsNode
    {
        void GetProperties(ref IaqProperties properties);

        /// <summary>
        /// Returns the child node of that name, made if it is missing.
        /// </summary>
        void GetChild(string name, ref IaqOptionsNode child);
        void EnumChilds(ref IaqOptionsNodeIterator iterator);
        void Clear();
    }

    [Guid("BA9E9E00-3401-410D-B309-50BBE76CD5DD")]
    public interface IaqOptionsNodeIterator
    {
        bool HasNext();
        void Next(ref IaqOptionsNode node);
    }

    [Guid("7409BF48-47A3-4007-9A11-679E7067E83E")]
    public interface IaqProperties
    {
        int GetInteger(string name, int defaultValue);
        string GetString(string name, string defaultValue);
        bool GetBoolean(string name, bool defaultValue);
        void SetInteger(string name, int value);
        void SetString(string name, string value);
        void SetBoolean(string name, bool value);
    }

    [Guid("133711C0-3CB6-4D57-AA2C-7FACACEF5670")]
    public interface IaqMessenger
    {
        void ShowInformation(string message, int helpContext, string helpFile);
        void ShowSevereError(string message, int helpContext, string helpFile);
    }

    [Guid("C77D3FFB-7363-4797-BC19-FA23881DF005")]
    public interface IaqProfilersManager
    {
        IaqBaseProfiler Current { get; }
    }

    [Guid("CE75966B-36E4-45D4-B444-80AE3F7CC0E0")]
    public interface IaqBaseProfiler
    {
    }

    /// <summary>
    /// A gutter of one code window, as the profiler holds it.
    /// </summary>
    [Guid("A4D780D1-0CD7-4AD2-BB26-F6058ECE8942")]
    public interface IaqMEFGutter
    {
    }

    [Guid("D3E29556-A936-4873-B33F-7BF8545F0E59")]
    public interface IaqEditorGutterController
    {
        void LoadView();
        void RegisterEvent(IaqEditorGutterControllerEvents handler, out uint cookie);
        bool SaveView();
        void Terminate();
        void UnregisterEvent(uint cookie);
        void UpdateProviders(IaqSourceFileProvider gutterProvider, IaqSourceFileProvider commentsProvider, bool updateSchema);
    }

    [Guid("DBEAE289-2F58-4291-AD69-77F19030B851")]
    public interface IaqEditorGutterControllerEvents
    {
        void OnFinalize();
    }
}
