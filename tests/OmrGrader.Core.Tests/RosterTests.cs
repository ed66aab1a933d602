/*
 * Checks roster import: an xlsx with a title above its header row, and a semicolon-separated CSV.
 * Students are then found by ID or seat number regardless of leading zeros, and a file with
 * neither column is refused without recording a roster file.
 */
using ClosedXML.Excel;

namespace OmrGrader.Core.Tests;

/// <summary>Uploading the class roster into an exam.</summary>
[Collection(SheetsCollection.Name)]
public sealed class RosterTests(SheetsFixture fixture)
{
    [Fact]
    public void A_roster_is_read_from_xlsx_below_a_title_and_from_csv_and_students_are_found_by_id_or_seat()
    {
        using var session = fixture.NewExam("قائمة");
        var xlsx = Path.Combine(fixture.Root, "طلاب.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("الطلاب");
            // A title row and a blank row come before the header in row 3, so the importer must
            // look for the header instead of taking row 1.
            sheet.Cell(1, 1).Value = "كشف طلاب الصف الثالث";
            string[] header = ["م", "اسم الطالب", "رقم الهوية", "رقم الجلوس"];
            for (var c = 0; c < header.Length; c++) sheet.Cell(3, c + 1).Value = header[c];
            sheet.Cell(4, 1).Value = 1; sheet.Cell(4, 2).Value = "خالد أحمد"; sheet.Cell(4, 3).Value = "1001"; sheet.Cell(4, 4).Value = "0042";
            // The seat numbers differ in padding, "0042" against "43", to test matching in both
            // directions.
            sheet.Cell(5, 1).Value = 2; sheet.Cell(5, 2).Value = "فهد علي"; sheet.Cell(5, 3).Value = "1002"; sheet.Cell(5, 4).Value = "43";
            book.SaveAs(xlsx);
        }

        session.ImportRoster(xlsx);

        Assert.Equal("الطلاب.xlsx", session.Exam.RosterFile);
        Assert.Equal(["خالد أحمد", "فهد علي"], session.Roster!.Students.Select(s => s.Name));
        Assert.Equal("خالد أحمد", session.Roster.Find("1001")?.Name);
        // "42" finds the seat "0042" and "00043" finds "43", so leading zeros are dropped on both
        // sides.
        Assert.Equal("خالد أحمد", session.Roster.Find("42")?.Name);
        Assert.Equal("فهد علي", session.Roster.Find("00043")?.Name);
        Assert.Null(session.Roster.Find("44"));

        var csv = Path.Combine(fixture.Root, "طلاب.csv");
        // This file uses a semicolon as the separator and has a class column, whose value is read
        // into ClassName.
        File.WriteAllText(csv, "الاسم;رقم الجلوس;الفصل\nسعد;7;3/1\n");
        session.ImportRoster(csv);
        Assert.Equal("سعد", session.Roster!.Find("007")?.Name);
        Assert.Equal("3/1", session.Roster.Find("7")?.ClassName);
    }

    [Fact]
    public void A_roster_without_an_id_or_seat_column_is_refused()
    {
        using var session = fixture.NewExam("قائمة بلا أرقام");
        var csv = Path.Combine(fixture.Root, "أسماء.csv");
        File.WriteAllText(csv, "اسم الطالب,الفصل\nسعد,3/1\n");

        // Failing the import must leave RosterFile unset.
        Assert.Throws<InvalidDataException>(() => session.ImportRoster(csv));
        Assert.Null(session.Exam.RosterFile);
    }
}
