/*
 * Draws a daily report with PdfSharpCore and saves it to the current directory. The position in
 * the outer list gives the furnace number, and each non-empty inner list gets its own page. A page
 * holds a header row, one row per interval with its duration, and a total. If no page was
 * produced, a single "no work" page is added so the saved document always has a page. NewPage and
 * WriteLine place text at fixed coordinates, and Hours formats every duration.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DataClients;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Mailing
{
    public static class CreatePDF
    {
        const string fontName = "DejaVu Sans";

        /// <summary>
        /// Отчёт о работе СЗО за сутки: страница на каждую работавшую ВДП (works[i] - ВДП i+1),
        /// файл SZO_yyyy-MM-dd.pdf в текущем каталоге.
        /// </summary>
        public static void PDFSZO(List<List<SZOWork>> works, DateTime day)
        {
            PdfDocument document = new PdfDocument();
            XFont font = new XFont(fontName, 11);

            for (int i = 0; i < works.Count; i++)
            {
                if (works[i].Count == 0)
                    continue;

                // Index 0 becomes "ВДП 01", matching the furnace numbering in the summary.
                XGraphics gfx = NewPage(document, "ВДП " + (i + 1).ToString("D2") + "   " + day.ToString("dd.MM.yyyy"));
                // Rows start below the title drawn at y = 50 and step 16 points each, and the
                // total sits 24 points under the last row.
                double y = 90;
                WriteLine(gfx, font, y, "Режим", "Начало", "Конец", "Длительность");

                TimeSpan total = new TimeSpan();
                foreach (var work in works[i])
                {
                    y += 16;
                    TimeSpan tv = work.tEnd - work.tStart;
                    WriteLine(gfx, font, y, Names.techCycle[(int)work.tc.index], work.tStart.ToString("HH:mm:ss"), work.tEnd.ToString("HH:mm:ss"), Hours(tv));
                    total = total.Add(tv);
                }
                WriteLine(gfx, font, y + 24, "Итого", "", "", Hours(total));
            }

            // Without this check, a day with no work would give a document with zero pages.
            if (document.PageCount == 0)
                NewPage(document, day.ToString("dd.MM.yyyy") + "   нет работы");

            document.Save(Path.Combine(Directory.GetCurrentDirectory(), "SZO_" + day.ToString("yyyy-MM-dd") + ".pdf"));
        }

        static XGraphics NewPage(PdfDocument document, string title)
        {
            XGraphics gfx = XGraphics.FromPdfPage(document.AddPage());
            gfx.DrawString("Работа СЗО. " + title, new XFont(fontName, 14, XFontStyle.Bold), XBrushes.Black, 40, 50);
            return gfx;
        }

        static void WriteLine(XGraphics gfx, XFont font, double y, params string[] columns)
        {
            // The four x positions are the column starts; passing more than four columns would
            // index past this array.
            double[] x = new double[] { 40, 300, 380, 460 };
            for (int i = 0; i < columns.Length; i++)
                gfx.DrawString(columns[i], font, XBrushes.Black, x[i], y);
        }

        // Whole hours, so a total of 25 hours prints as 25:00:00.
        static string Hours(TimeSpan t)
        {
            // For example, 1 day 2 h 5 min 3 s gives TotalHours 26.08, which truncates to "26" and
            // is followed by ":05:03".
            return ((int)t.TotalHours).ToString("D2") + t.ToString(@"\:mm\:ss");
        }
    }
}
