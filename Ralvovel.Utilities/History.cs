using System.Collections.Generic;
using System.Linq;

namespace Ralvovel.Utilities
{
    /// <summary>Back and forward history around a current entry; the back stack keeps at most LimitCount entries.</summary>
    public class History<T>
    {
        private Stack<T> backStack = new Stack<T>();
        private readonly Stack<T> forwardStack = new Stack<T>();

        public History(int limit)
        {
            LimitCount = limit;
        }

        public T Current { get; set; }

        public int LimitCount { get; set; }

        public bool CanGoForward
        {
            get { return forwardStack.Count > 0; }
        }

        /// <summary>Newest first.</summary>
        public Stack<T> BackStack
        {
            get { return backStack; }
        }

        /// <summary>Newest first.</summary>
        public Stack<T> ForwardStack
        {
            get { return forwardStack; }
        }

        /// <summary>Pushes Current onto the back stack, makes item current and forgets the forward entries.</summary>
        public void Add(T item)
        {
            // The old Current goes onto the back stack even on the first Add, when it is still
            // default(T).
            backStack.Push(Current);
            Current = item;
            forwardStack.Clear();
            if (backStack.Count > LimitCount)
            {
                // Take gives newest first; Reverse pushes oldest first so the newest is on top
                // again. This is a new object: a BackStack reference taken earlier no longer
                // follows.
                backStack = new Stack<T>(backStack.Take(LimitCount).Reverse());
            }
        }

        public bool Back()
        {
            return Move(backStack, forwardStack, 1);
        }

        public bool Back(int count)
        {
            return Move(backStack, forwardStack, count);
        }

        public bool Forward()
        {
            return Move(forwardStack, backStack, 1);
        }

        public bool Forward(int count)
        {
            return Move(forwardStack, backStack, count);
        }

        /// <summary>Pushes Current and count - 1 entries from one stack onto the other, then pops the count-th as Current.</summary>
        private bool Move(Stack<T> from, Stack<T> to, int count)
        {
            // Fails without moving anything when count is below 1 or the stack holds fewer
            // entries.
            if (count < 1 || from.Count < count)
            {
                return false;
            }
            // Back(2) with Current X and back stack C, B: X then C go onto the forward stack and B
            // becomes Current. Only Add trims the back stack to LimitCount.
            to.Push(Current);
            for (int i = 1; i < count; i++)
            {
                to.Push(from.Pop());
            }
            Current = from.Pop();
            return true;
        }
    }
}
