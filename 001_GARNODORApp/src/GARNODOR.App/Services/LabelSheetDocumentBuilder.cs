/*
 * Lays out direct-mail recipients as address labels on fixed pages for printing or preview. Layout
 * measurements in inches are turned into device-independent units, and recipients are cut into
 * page-sized runs. Each label becomes a wrapped TextBlock placed on a Canvas at its grid position,
 * and the grid fills row by row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using GARNODOR.Core.Marketing;



namespace GARNODOR.App.Services;



public static class LabelSheetDocumentBuilder

{

    /// <summary>
    /// WPF measures in device-independent units of 1/96 inch, so 8.5 inches becomes 816.
    /// </summary>
    private const double DipsPerInch = 96.0;



    public static FixedDocument BuildDocument(

        IReadOnlyList<DirectMailCampaignRecipient> recipients,

        LabelSheetLayout layout)

    {

        var document = new FixedDocument();



        var pageWidthDip = layout.PageWidthInches * DipsPerInch;

        var pageHeightDip = layout.PageHeightInches * DipsPerInch;



        var labelWidthDip = layout.LabelWidthInches * DipsPerInch;

        var labelHeightDip = layout.LabelHeightInches * DipsPerInch;



        var leftMarginDip = layout.LeftMarginInches * DipsPerInch;

        var topMarginDip = layout.TopMarginInches * DipsPerInch;

        var horizontalGapDip = layout.HorizontalGapInches * DipsPerInch;

        var verticalGapDip = layout.VerticalGapInches * DipsPerInch;



        // Max keeps a zero or negative LabelsPerPage from dividing by zero; an empty recipient
        // list yields zero pages and an empty document.
        var labelsPerPage = Math.Max(1, layout.LabelsPerPage);

        var pageCount = (int)Math.Ceiling(recipients.Count / (double)labelsPerPage);



        for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)

        {

            var canvas = new Canvas { Width = pageWidthDip, Height = pageHeightDip };



            var fixedPage = new FixedPage { Width = pageWidthDip, Height = pageHeightDip };

            fixedPage.Children.Add(canvas);



            // With 30 labels per page, page index 1 takes recipients 30 through 59.
            var slice = pageIndex * labelsPerPage;

            var sliceEnd = Math.Min(slice + labelsPerPage, recipients.Count);



            for (var i = slice; i < sliceEnd; i++)

            {

                var indexOnPage = i - slice;

                // Labels fill across first: with 3 columns, index 4 lands at row 1, column 1.
                var row = indexOnPage / layout.Columns;

                var column = indexOnPage % layout.Columns;



                // Each step adds one label size plus one gap, so column 2 with 2.625 in labels and
                // 0.125 in gaps sits at the left margin plus 528.
                var x = leftMarginDip + column * (labelWidthDip + horizontalGapDip);

                var y = topMarginDip + row * (labelHeightDip + verticalGapDip);



                var textBlock = new TextBlock

                {

                    Text = AddressBlockFormatter.Format(recipients[i]),

                    TextWrapping = TextWrapping.Wrap,

                    FontFamily = new FontFamily("Segoe UI"),

                    FontSize = 11,

                    Width = labelWidthDip,

                    Height = labelHeightDip,

                    Padding = new Thickness(6, 4, 6, 4)

                };



                Canvas.SetLeft(textBlock, x);

                Canvas.SetTop(textBlock, y);



                canvas.Children.Add(textBlock);

            }



            var content = new PageContent();

            ((System.Windows.Markup.IAddChild)content).AddChild(fixedPage);

            document.Pages.Add(content);

        }



        return document;

    }

}
