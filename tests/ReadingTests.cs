/*
 * Pins the plain text rules behind the reading modes with fixed inputs. They cover tidying wrapped
 * text, trimming window titles to a source name, turning OCR word boxes into table columns, and
 * reading scores and report details. School years, contacts and the OCR row format are checked
 * too. No UI or files are involved, so each check is a direct input and expected output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace TextSnap.Tests
{
    // The rules the reading modes rest on.
    public class ReadingTests
    {
        [Fact]
        public void TidyJoinsLinesMendsSplitWordsAndKeepsListsAndParagraphs()
        {
            // Raw text with a word broken across lines, runs of spaces, a blank line between
            // paragraphs, and bullets, one of which ends in a hyphen before a capitalised word.
            string raw = "The assess-\nment showed that Mina\nreads   well.\n\nStrengths:\n• decoding\n• Smith-\nJones method";
            // Without keeping lines, Tidy joins wrapped lines with spaces and mends the split
            // word. The bullet's hyphen before the capitalised word stays, with only a space
            // added, and paragraphs and bullets keep their own CRLF lines. Keeping lines leaves
            // every break but still collapses the spaces.
            Assert.Equal("The assessment showed that Mina reads well.\r\n\r\nStrengths:\r\n• decoding\r\n• Smith- Jones method", TextTidy.Tidy(raw, false));
            Assert.Equal("The assess-\r\nment showed that Mina\r\nreads well.\r\n\r\nStrengths:\r\n• decoding\r\n• Smith-\r\nJones method", TextTidy.Tidy(raw, true));
        }

        [Theory]
        [InlineData("*Mina Castell advice.docx [Compatibility Mode] - Word", "Mina Castell advice.docx")]
        [InlineData("EHC plan - Oak Primary - Google Chrome", "EHC plan - Oak Primary")]
        [InlineData("Inbox - amy@school.org - Outlook", "Inbox - amy@school.org")]
        [InlineData("Notepad", "Notepad")]
        public void SourceNamesLoseTheAppAndItsMarks(string title, string source)
        {
            // The leading star and a bracketed mark go, and only the last dash-separated part is
            // dropped, so dashes earlier in a title survive; a title with no dash comes back
            // unchanged.
            Assert.Equal(source, TextTidy.CleanSource(title));
        }

        /// <summary>
        /// A word whose box is ten units wide per character and twenty high, placed at x,y.
        /// </summary>
        static OcrWord W(string t, float x, float y) { return new OcrWord { Text = t, Box = new RectangleF(x, y, t.Length * 10, 20) }; }

        [Fact]
        public void TableColumnsComeFromTheWordsPlaces()
        {
            OcrPage p = new OcrPage();
            p.Lines.Add(new OcrLine { Words = { W("Test", 0, 0), W("Score", 300, 0) } });
            p.Lines.Add(new OcrLine { Words = { W("Word", 0, 30), W("Reading", 50, 30), W("92", 310, 30), W("30th", 500, 30) } });
            p.Lines.Add(new OcrLine { Words = { W("Spelling", 0, 60), W("78", 305, 60) } });
            // Words at 300, 305 and 310 line up as one column and the word at 500 as a third,
            // while the words at 0 and 50 merge into one cell. Every row gets the same number of
            // cells, with missing ones left empty, which is why the first and last rows end in a
            // tab.
            TableData t = TableData.FromPage(p);
            Assert.Equal("Test\tScore\t\r\nWord Reading\t92\t30th\r\nSpelling\t78\t\r\n", t.ToTsv());
            // Cell text is HTML-escaped.
            Assert.Equal("<table><tr><td>a &lt;b&gt;</td></tr></table>", new TableData { Rows = { new List<string> { "a <b>" } } }.ToHtml());
        }

        [Fact]
        public void ScoresAreReadWithTheirPercentilesAndMakeTheLine()
        {
            // The date line and the page footer aren't scores. A percentile is taken from either
            // the bracketed percentile form or the PR label, and is left empty when there is none.
            List<ScoreRow> rows = ScoreReader.Read("Date of assessment: 12/03/2024\nWord Reading: 92 (30th percentile)\nSpelling SS 78 PR 7\nNumerical Operations 121\nPage 3 of 5");
            Assert.Equal(new[] { "Word Reading|92|30", "Spelling|78|7", "Numerical Operations|121|" }, rows.Select(r => r.Test + "|" + r.Score + "|" + r.Percentile).ToArray());
            // A row switched off is left out of the sentence.
            rows[2].Selected = false;
            // 92 is placed in the average range and 78 below it; the year phrase has its first
            // letter lower-cased to sit mid-sentence.
            Assert.Equal("When assessed by Dr Ann Lee (Educational Psychologist, Oak Primary School) on 12 March 2024, in Year 4, Mina scored " +
                "within the average range on Word Reading (standard score 92, 30th percentile) and below the average range on Spelling (standard score 78, 7th percentile).",
                ScoreReader.Sentence(rows, "Mina", "In Year 4", "Dr Ann Lee", "Educational Psychologist", "Oak Primary School", "12 March 2024"));
            // No rows give an empty sentence, whatever the other details.
            Assert.Equal(string.Empty, ScoreReader.Sentence(new List<ScoreRow>(), "Mina", "", "", "", "", ""));
            // Whole numbers get their suffix, with 11 to 13 taking th; a decimal or empty text
            // comes back unchanged.
            Assert.Equal(new[] { "1st", "2nd", "3rd", "11th", "12th", "13th", "21st", "0.5", "" }, new[] { "1", "2", "3", "11", "12", "13", "21", "0.5", "" }.Select(ScoreReader.Ordinal).ToArray());
        }

        [Fact]
        public void WhoAndWhenAreGuessedFromTheReport()
        {
            string who, role, org, date;
            // The name follows the report-by phrase, the role follows its comma, the organisation
            // is the next line, and the date follows the date label.
            ScoreReader.Guess("Report by Dr Ann Lee, Educational Psychologist\nNorth Psychology Service\nDate of assessment: 12 March 2024", out who, out role, out org, out date);
            Assert.Equal(new[] { "Dr Ann Lee", "Educational Psychologist", "North Psychology Service", "12 March 2024" }, new[] { who, role, org, date });
        }

        [Fact]
        public void SchoolYearTurnsOnTheFirstOfSeptember()
        {
            DateTime on = new DateTime(2026, 3, 5);
            Assert.Equal(4, SchoolYear.YearGroup(new DateTime(2016, 9, 1), on));    // oldest in Year 4
            Assert.Equal(5, SchoolYear.YearGroup(new DateTime(2016, 8, 31), on));   // youngest in Year 5
            // On the first of September itself a child moves up one year.
            Assert.Equal(5, SchoolYear.YearGroup(new DateTime(2016, 9, 1), new DateTime(2026, 9, 1)));
            Assert.Equal("In Reception", SchoolYear.Phrase(0));
            Assert.Equal("In Year 4", SchoolYear.Phrase(4));
            DateTime d;
            // A day with an ordinal suffix and a spelled-out month parses; text with no date
            // fails.
            Assert.True(SchoolYear.TryDate("5th March 2026", out d));
            Assert.Equal(on, d);
            Assert.False(SchoolYear.TryDate("soon", out d));
        }

        [Fact]
        public void ContactReaderFindsAFamilyMemberAndACouncil()
        {
            ContactInfo c = ContactReader.Read("Mr Tom Castell (father)\n07700 900123 (mobile)\nbest on Mondays and Fridays");
            // The relationship in brackets becomes a capitalised role and puts the contact in
            // Family. The phone keeps its label, and the times come from the phrase after best on.
            Assert.Equal(new[] { "Mr Tom Castell", "Father", "Family", "07700 900123 (mobile)", "Mondays and Fridays" }, new[] { c.Name, c.Role, c.Group, c.Phone, c.When });
            ContactInfo la = ContactReader.Read("Ms Jo Ray\nNorth Yorkshire County Council");
            // A council name on its own line puts the contact under Local authority.
            Assert.Equal("Local authority", la.Group);
            // A longer title wins over a shorter one inside it.
            Assert.Equal(new[] { "Deputy Headteacher", "Senior case officer", "Foster carer" },
                new[] { "Mrs Ann Lee, Deputy Headteacher", "Ms Jo Ray, Senior Case Officer", "Mr Sam Bell (foster carer)" }.Select(t => ContactReader.Read(t).Role));
            // An empty contact gives an empty briefing.
            Assert.Equal(string.Empty, new ContactInfo().ForBriefing());
        }

        [Fact]
        public void OcrRowsAreParsedBackIntoTheCapturesPixels()
        {
            // Each row is tab-separated: a W marker, a line number, x, y, width, height and the
            // word. A line not in that shape is skipped.
            OcrPage p = OcrPage.Parse("W\t0\t96\t96\t60\t30\tHello\nW\t1\t96\t156\t90\t30\tworld\nW\t0\t170\t96\t60\t30\tthere\nnot a row\n", 2.0, 32, 200, 100);
            Assert.Equal("Hello there\nworld", p.RawText);
            // Coordinates go back to capture pixels by taking off 32 and dividing by 2.0: (96 −
            // 32) / 2 gives 32, and 60 by 30 halves to 30 by 15.
            Assert.Equal(new RectangleF(32, 32, 30, 15), p.Lines[0].Words[0].Box);
            Assert.True(OcrPage.Parse("", 1, 0, 1, 1).IsEmpty);
        }
    }
}
