/*
 * Tracks progress through TutorialGuide.Pages, opening on page 0 already seen and allowing finish
 * only on the last page once every page is seen.
 */
namespace Obronex.Meter;

/// <summary>Tracks which pages of the guided tour have been visited.</summary>
internal sealed class TutorialSession
{
    private readonly bool[] seen=new bool[TutorialGuide.Pages.Length];
    internal int Index { get; private set; }
    internal int SeenCount=>seen.Count(v=>v);
    internal bool CanFinish=>Index==seen.Length-1&&seen.All(v=>v);
    internal TutorialSession() => seen[0]=true;
    internal bool Visit(int index,bool review=false)
    {
        // Without review, a jump past Index+1 is refused unless the target page was seen; for
        // example, from index 2, visiting 4 fails while 4 is unseen.
        if (index<0||index>=seen.Length||(!review&&index>Index+1&&!seen[index])) return false;
        Index=index; seen[index]=true; return true;
    }
    internal bool HasSeen(int index)=>index>=0&&index<seen.Length&&seen[index];
}

/// <summary>Record that the tutorial was completed.</summary>
internal sealed record TutorialReceipt(int Revision,bool Completed,DateTimeOffset CompletedAt,string[] Steps);
