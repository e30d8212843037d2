// Stand-in for ADODB (the ADO recordset Redemption's MAPITable.ExecSQL returns): rows held in
// memory, read forward with EOF/MoveNext and Fields[name].Value.
using System.Globalization;

namespace ADODB
{
    public interface _Recordset
    {
        bool EOF { get; }
        Fields Fields { get; }
        void MoveNext();
    }

    public class Recordset : _Recordset
    {
        private readonly List<string> columns;
        private readonly List<object[]> rows;
        private int position;

        internal Recordset(List<string> columns, List<object[]> rows)
        {
            this.columns = columns;
            this.rows = rows;
        }

        /// <summary>
        /// Reading a field at EOF gives a null Value in this stub, where ADO raises an error.
        /// </summary>
        public bool EOF => position >= rows.Count;

        /// <summary>The fields of the current row.</summary>
        public Fields Fields => new Fields(columns.Select((name, i) => new Field(name, EOF ? null : rows[position][i])).ToList());

        public void MoveNext()
        {
            if (EOF) throw new System.Runtime.InteropServices.COMException("Either BOF or EOF is True, or the current record has been deleted.");
            position++;
        }
    }

    public class Fields : IEnumerable<Field>
    {
        private readonly List<Field> list;

        internal Fields(List<Field> list) { this.list = list; }

        public int Count => list.Count;

        public Field this[object Index] => Index is string name
            ? list.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
              ?? throw new System.Runtime.InteropServices.COMException("Item cannot be found in the collection corresponding to the requested name or ordinal.")
            : list[Convert.ToInt32(Index, CultureInfo.InvariantCulture)];

        public IEnumerator<Field> GetEnumerator() => list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Field
    {
        internal Field(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        /// <summary>
        /// Value can only be read here, while ADO's Field.Value can also be set.
        /// </summary>
        public object Value { get; }
    }
}
