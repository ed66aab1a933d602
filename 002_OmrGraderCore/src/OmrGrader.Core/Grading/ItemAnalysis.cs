using OmrGrader.Core.Templates;

namespace OmrGrader.Core.Grading;

/// <summary>
/// 문항 분석.
///
/// 정답이 지정된 모든 선택형 문항에 대해 다음을 구한다.
/// - 응답자(정상·부정행위) 중 정답률
/// - 상/하위 27% 변별도
/// - 무응답 수
/// - 각 보기 선택 인원수
/// 정답은 채점 결과에 기록된 문항별 정답을 그대로 쓴다.
/// </summary>
public static class ItemAnalysis
{
    public static IReadOnlyList<ItemStatistics> Analyze(
        OmrTemplate template,
        IReadOnlyList<StudentResult> results)
    {
        // 정상/부정행위자만 — 결시·보류·미인식은 분포 통계에서 제외.
        var responders = results
            .Where(r => r.Status is StudentStatus.Present or StudentStatus.Cheat)
            .OrderByDescending(r => r.Total)
            .ToList();

        var groupSize = Math.Max(1, (int)Math.Round(responders.Count * 0.27));
        var upper = responders.Take(groupSize).ToList();
        var lower = responders.Skip(Math.Max(0, responders.Count - groupSize)).ToList();

        var stats = new List<ItemStatistics>();
        foreach (var section in template.Sections.Where(s => s.IsChoice))
        {
            for (var qi = 0; qi < section.Questions.Count; qi++)
            {
                var question = section.Questions[qi];
                var asked = responders.Select(r => r.Questions.First(
                    x => x.SectionId == section.Id && x.QuestionIndex == qi)).ToList();
                if (asked.Count == 0 || !asked[0].Graded)
                    continue; // 정답 미지정 문항은 통계 없음

                var counts = question.Options.ToDictionary(o => o.Label, _ => 0);
                var blanks = 0;
                foreach (var q in asked)
                {
                    if (string.IsNullOrEmpty(q.Answer))
                    {
                        blanks++;
                        continue;
                    }

                    // 겹치선택은 선택값이 "1+3" 처럼 합쳐져 들어옴.
                    foreach (var pick in q.Answer.Split('+'))
                        if (counts.ContainsKey(pick))
                            counts[pick]++;
                }

                var correctRate = Math.Round(
                    asked.Count(r => r.IsCorrect) / (double)asked.Count, 2);
                // 변별도(DI) = (상위 27% 정답률) − (하위 27% 정답률).
                double PercentCorrect(List<StudentResult> group) =>
                    group.Count == 0 ? 0 : group.Count(r => r.Questions.First(
                        x => x.SectionId == section.Id && x.QuestionIndex == qi).IsCorrect) / (double)group.Count;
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
