using OmrGrader.Core.Templates;

namespace OmrGrader.Core.Grading;

/// <summary>
/// Item analysis.
///
/// For every choice question that has a key answer:
/// - the share of responders (present or cheating) who got it right
/// - the discrimination between the top and bottom 27%
/// - how many left it blank
/// - how many chose each option
/// The correct answer is the one recorded for the question in the grading results.
/// </summary>
public static class ItemAnalysis
{
    public static IReadOnlyList<ItemStatistics> Analyze(
        OmrTemplate template,
        IReadOnlyList<StudentResult> results)
    {
        // Present and cheating students only: absent, keyless and unreadable sheets stay out of the statistics.
        var responders = results
            .Where(r => r.Status is StudentStatus.Present or StudentStatus.Cheat)
            .OrderByDescending(r => r.Total)
            .ToList();

        // Each group is at least one student, about 27% of responders: 30 responders gives 8.1,
        // which rounds to 8. Below four responders the groups overlap, and a single responder
        // forms both, giving 0 discrimination.
        var groupSize = Math.Max(1, (int)Math.Round(responders.Count * 0.27));
        var upper = responders.Take(groupSize).ToList();
        // Takes the lowest totals from the end of the descending list. The Max keeps Skip
        // non-negative when there are no responders.
        var lower = responders.Skip(Math.Max(0, responders.Count - groupSize)).ToList();

        var stats = new List<ItemStatistics>();
        foreach (var section in template.Sections.Where(s => s.IsChoice))
        {
            for (var qi = 0; qi < section.Questions.Count; qi++)
            {
                var question = section.Questions[qi];
                // Every responder needs an entry for every choice question, or First throws.
                var asked = responders.Select(r => r.Questions.First(
                    x => x.SectionId == section.Id && x.QuestionIndex == qi)).ToList();
                // Whether the question is graded is read from the first responder only.
                if (asked.Count == 0 || !asked[0].Graded)
                    continue; // a question with no key answer has no statistics

                // Picks that match no option label are dropped. A multi-mark answer counts once
                // per option, so the counts can total more than the responders.
                var counts = question.Options.ToDictionary(o => o.Label, _ => 0);
                var blanks = 0;
                foreach (var q in asked)
                {
                    if (string.IsNullOrEmpty(q.Answer))
                    {
                        blanks++;
                        continue;
                    }

                    // Several marks arrive joined, as in "1+3".
                    foreach (var pick in q.Answer.Split('+'))
                        if (counts.ContainsKey(pick))
                            counts[pick]++;
                }

                // Blanks stay in the denominator: 18 right of 24 gives 0.75.
                var correctRate = Math.Round(
                    asked.Count(r => r.IsCorrect) / (double)asked.Count, 2);
                // Discrimination index = (share right in the top 27%) − (share right in the bottom 27%).
                double PercentCorrect(List<StudentResult> group) =>
                    group.Count == 0 ? 0 : group.Count(r => r.Questions.First(
                        x => x.SectionId == section.Id && x.QuestionIndex == qi).IsCorrect) / (double)group.Count;
                // Ranges from −1 to 1.
                var discrimination = Math.Round(PercentCorrect(upper) - PercentCorrect(lower), 2);

                stats.Add(new ItemStatistics(
                    section.Title, section.Kind, question.Name, asked[0].CorrectAnswer,
                    asked.Count, correctRate, discrimination,
                    counts, blanks));
            }
        }

        return stats;
    }
}
