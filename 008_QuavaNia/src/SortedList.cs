/*
 * Declares a generic class whose only member is an empty constructor.
 */
using System.Collections;
using System.Collections.Generic;

namespace QuavaNia
{
    public class SortedList<T>
    {
        public SortedList() : base()
        {

        }
    }
}
