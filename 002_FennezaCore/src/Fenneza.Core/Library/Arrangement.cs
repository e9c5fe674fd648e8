namespace Fenneza.Library;

// A named slide order for a library entry — a service version ("3부", "금요철야",
// "주일예배") which is the same entry played in a different arrangement.
// Named "26년 3월 1주" or whatever the user wrote.
public sealed record Arrangement(
    string Id,
    string Name,
    IReadOnlyList<int> Order);
