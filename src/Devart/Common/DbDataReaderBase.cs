using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Devart.Common {

    /// <summary>
    /// Base reader: keeps the command behavior and the closed state, and gives the members that
    /// are the same for every reader (open checks, ordinal lookup, indexers, enumerator).
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public abstract class DbDataReaderBase : System.Data.Common.DbDataReader {

        private CommandBehavior behavior;

        /// <summary>
        /// True until the derived reader has executed its result, and again after Close.
        /// </summary>
        protected bool closed = true;

        protected DbDataReaderBase(CommandBehavior behavior) {
            this.behavior = behavior;
        }

        protected bool IsCommandBehavior(CommandBehavior condition) {
            return (behavior & condition) == condition;
        }

        protected void AssertReaderIsOpen(string methodName) {
            if (closed)
                throw new InvalidOperationException(string.Format(ErrorMessages.GetString("DataReaderClosed"), methodName));
        }

        protected void AssertReaderHasData() {
            if (!IsValidRow)
                throw new InvalidOperationException(ErrorMessages.GetString("DataReaderNoData"));
        }

        /// <summary>
        /// Whether there is a current row to read values from.
        /// </summary>
        protected abstract bool IsValidRow { get; }

        /// <summary>
        /// True when no more rows can be read.
        /// </summary>
        public abstract bool EndOfData { get; }

        public override bool IsClosed {
            get { return closed; }
        }

        public override int Depth {
            get {
                AssertReaderIsOpen("Depth");
                return 0;
            }
        }

        /// <summary>
        /// Open-reader checks for the derived Read; the derived reader does the reading.
        /// </summary>
        public override bool Read() {
            AssertReaderIsOpen("Read");
            return false;
        }

        /// <summary>
        /// Open-reader checks for the derived NextResult.
        /// </summary>
        public override bool NextResult() {
            AssertReaderIsOpen("NextResult");
            return false;
        }

        /// <summary>
        /// The ordinal of the named column: an exact match first, then a case-insensitive one.
        /// </summary>
        public override int GetOrdinal(string name) {
            AssertReaderIsOpen("GetOrdinal");
            int count = FieldCount;
            for (int i = 0; i < count; i++)
                if (GetName(i) == name)
                    return i;
            for (int i = 0; i < count; i++)
                if (string.Compare(GetName(i), name, true, CultureInfo.InvariantCulture) == 0)
                    return i;
            throw new IndexOutOfRangeException(name);
        }

        public override bool IsDBNull(int ordinal) {
            return GetValue(ordinal) == DBNull.Value;
        }

        public override object this[int ordinal] {
            get { return GetValue(ordinal); }
        }

        public override object this[string name] {
            get { return GetValue(GetOrdinal(name)); }
        }

        public override IEnumerator GetEnumerator() {
            return new DbEnumerator(this, IsCommandBehavior(CommandBehavior.CloseConnection));
        }

        public abstract DateTimeOffset GetDateTimeOffset(int ordinal);
    }
}
