/*
 * One column of an import preview, given by position and name.
 */
namespace GARNODOR.Core.Importing.Preview;

public class PreviewColumn
{
    public int Index { get; set; }

    public string Name { get; set; } = "";
}
