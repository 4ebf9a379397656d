/*
 * One row of an import preview: its row number and cell texts.
 */
namespace GARNODOR.Core.Importing.Preview;

public class PreviewRow
{
    public int RowNumber { get; set; }

    public List<string> Cells { get; set; } = new();
}
