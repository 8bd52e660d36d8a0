/*
 * A FIFO queue over a linked list that can also remove an arbitrary item; Dequeue and Peek on an
 * empty queue throw, since First is then null.
 */
using System.Collections.Generic;

namespace Selrolia.WindowsPhone.Model
{
    public class ListQueue<T>
    {
        LinkedList<T> list = new LinkedList<T>();

        public void Enqueue(T t)
        {
            list.AddLast(t);
        }

        public T Dequeue()
        {
            T t = list.First.Value;
            list.RemoveFirst(); return t;
        }

        public T Peek()
        {
            return list.First.Value;
        }

        public bool Remove(T t)
        {
            return list.Remove(t);
        }

        public int Count
        {
            get { return list.Count;}
        }
    }
}
