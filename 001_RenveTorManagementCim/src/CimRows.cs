/*
 * Read-only list over the rows of one query. Dispose passes to each row, which only drops its kept
 * COM object.
 */
namespace RenveTor.Management.Cim;

public sealed class CimRows : IReadOnlyList<CimRow>, IDisposable
{
    private readonly IReadOnlyList<CimRow> _rows;

    public CimRows(IReadOnlyList<CimRow> rows)
    {
        // The list is kept by reference, not copied.
        _rows = rows;
    }

    public int Count => _rows.Count;

    public CimRow this[int index] => _rows[index];

    public IEnumerator<CimRow> GetEnumerator() => _rows.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
        foreach (var row in _rows)
        {
            row.Dispose();
        }
    }
}
