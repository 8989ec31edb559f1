// Stand-in for UnityEngine's AsyncOperation (engine not available here); a coroutine that yields one waits until isDone.
namespace UnityEngine;

public class AsyncOperation : YieldInstruction
{
    public bool isDone { get; internal set; }
}
