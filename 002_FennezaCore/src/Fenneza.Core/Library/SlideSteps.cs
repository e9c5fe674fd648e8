namespace Fenneza.Library;

/// <summary>
/// Stepping of a run of picked slides across a deck split into groups, as pure
/// arithmetic. A target is a group and a position within it.
/// </summary>
public static class SlideSteps {
   public readonly record struct Target(int Group, int At);

   /// <summary>
   /// Where the picked run can be moved: to the start of the first nonempty
   /// group, one step backward, one step forward, and to the end of the last
   /// nonempty group; <c>null</c> where no such step exists.
   /// </summary>
   public static (Target? OffBackward, Target? Backward, Target? Forward, Target? OffForward)
      Targets(IReadOnlyList<int> counts, IReadOnlyCollection<int> picked) {
      int total = counts.Sum();
      List<int> run = picked.Where(i => i >= 0 && i < total).Distinct().Order().ToList();
      if (run.Count == 0 || counts.Count == 0) return (null, null, null, null);
      bool contiguous = run[^1] - run[0] == run.Count - 1;
      (int firstGroup, int firstAt) = Locate(run[0]);
      (int lastGroup, int lastAt) = Locate(run[^1]);
      List<int> nonempty = Enumerable.Range(0, counts.Count).Where(g => counts[g] > 0).ToList();
      int head = nonempty[0], last = nonempty[^1];
      int before = nonempty.LastOrDefault(g => g < firstGroup, -1);
      int after = nonempty.FirstOrDefault(g => g > lastGroup, -1);
      Target? backward = firstAt > 0 ? new Target(firstGroup, firstAt - 1)
         : before >= 0 ? new Target(before, counts[before])
         : null;
      Target? forward = lastAt < counts[lastGroup] - 1 ? new Target(lastGroup, lastAt + 2)
         : after >= 0 ? new Target(after, 0)
         : null;
      Target? offBackward = !contiguous || run[0] != 0 ? new Target(head, 0) : null;
      Target? offForward = !contiguous || run[^1] != total - 1 ? new Target(last, counts[last]) : null;
      return (offBackward, backward, forward, offForward);

      (int Group, int At) Locate(int slide) {
         int offset = 0;
         for (int i = 0; i < counts.Count; i++) {
            if (slide < offset + counts[i]) return (i, slide - offset);
            offset += counts[i];
         }
         return (counts.Count - 1, counts[^1]);
      }
   }
}
