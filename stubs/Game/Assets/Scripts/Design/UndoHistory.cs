// Stand-in for the designer's undo history: up to 250 steps and the position of the current one; a new step drops
// the steps that could have been redone.
using System.Collections.Generic;

namespace Assets.Scripts.Design
{
    public class UndoHistory<T>
    {
        private const int MaxSteps = 250;

        private List<T> _history = new List<T>();
        private int _undoPosition = -1;

        public void Add(T step)
        {
            if (_undoPosition < _history.Count - 1) _history.RemoveRange(_undoPosition + 1, _history.Count - _undoPosition - 1);
            _history.Add(step);
            if (_history.Count > MaxSteps) _history.RemoveAt(0);
            _undoPosition = _history.Count - 1;
        }
    }
}
