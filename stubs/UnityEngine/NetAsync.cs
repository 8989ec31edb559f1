// Stand-in for UnityEngine's AsyncOperation (engine not available here); a coroutine that yields one waits until isDone.
namespace UnityEngine;

public class AsyncOperation : YieldInstruction
{
    public bool isDone { get; internal set; }
    public float progress => isDone ? 1f : 0f;
}
