/*
 * Keeps undo and redo states on two stacks, and Push discards the redo branch. Callers check
 * CanUndo or CanRedo, read the peeked state, then commit with their current state, which moves to
 * the other stack.
 */
namespace Ixtalin.App.Services;

public sealed class UndoRedoHistory<T>
{
    private readonly Stack<T> _undo = new();
    private readonly Stack<T> _redo = new();

    public IEnumerable<T> States => _undo.Concat(_redo);
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public T UndoState => _undo.Peek();
    public T RedoState => _redo.Peek();

    public void Push(T state)
    {
        _undo.Push(state);
        _redo.Clear();
    }
    public void CommitUndo(T current) { _undo.Pop(); _redo.Push(current); }
    public void CommitRedo(T current) { _redo.Pop(); _undo.Push(current); }
    public void Clear() { _undo.Clear(); _redo.Clear(); }
}
