/*
 * Emulates Python-style negative indexing and inclusive slicing for arrays and strings, with a
 * console routine that prints sample results. PySubset works out a length from start and end, then
 * reads each element through PyIndex, which turns a negative index into an offset from the end.
 * The string overloads repeat the array logic character by character.
 */
namespace WsnBuild
{
    public static partial class PythonArray
    {
        public static T PyIndex<T>(T[] src, int index)
        {
            // A negative index counts back from the end, so -1 on a 5-element array reads src[4].
            // Indices must lie in -Length..Length-1; anything else raises IndexOutOfRangeException
            // from the array access.
            int validIndex = index;

            // the value of the index is supposed to wrap-around like
            // in Python
            if (index < 0)
                validIndex = src.Length + index;

            return src[validIndex];
        }


        /// <summary>
        /// Applies the same wrap rule as the array overload to a string's characters.
        /// </summary>
        public static char PyIndex(string src, int index)
        {
            int validIndex = index;

            // the value of the index is supposed to wrap-around like
            // in Python
            if (index < 0)
                validIndex = src.Length + index;

            return src[validIndex];
        }


        public static T[] PySubset<T>(T[] src, int start, int end)
        {
            // Both start and end are inclusive, unlike a Python slice. Only a negative end paired
            // with a non-negative start is wrapped before subtracting. On 5 elements, (0, -1)
            // gives 5-1-0+1 = 5, (-2, -1) gives 2 and (1, 3) gives 3.
            int length;
            
            if (end >= 0 && start >= 0)
                length = end - start + 1;
            else if(end >= 0 && start < 0)
                length = end - start + 1;
            else if (end < 0 && start >= 0)
                length = src.Length + end - start + 1;
            else
                length = end - start + 1;


            T[] result = new T[length];
            for (int i = 0; i < length; i++)
            { 
                // The modulo keeps the sign of start+i, so a negative running index stays negative
                // and PyIndex wraps it. For (-2, 2) on 5 elements the reads are -2, -1, 0, 1, 2,
                // which are elements 3, 4, 0, 1, 2.
                result[i] = PyIndex(src, (start + i) % src.Length);
            }

            return result;
        }


        public static string PySubset(string src, int start, int end)
        {
            int length;

            if (end >= 0 && start >= 0)
                length = end - start + 1;
            else if (end >= 0 && start < 0)
                length = end - start + 1;
            else if (end < 0 && start >= 0)
                length = src.Length + end - start + 1;
            else
                length = end - start + 1;

            string result = string.Empty;
            for (int i = 0; i < length; i++)
            {
                // Walks the same indices as the array version. For example, (2, -1) on "0x1F"
                // gives length 4-1-2+1 = 2, which is "1F".
                result += PyIndex(src, (start + i) % src.Length);
            }
            
            return result;
        }


        public static void TestPythonIndexing()
        {
            string[] test =
            {
                "aaa",
                "bbb",
                "ccc",
                "ddd",
                "eee"
            };

            System.Console.WriteLine("Normal indexing in order:");
            for (int i = 0; i < test.Length; i++ )
                System.Console.WriteLine("    " + PyIndex(test, i));

            System.Console.WriteLine("Negative indexing in reverse order:");
            // With i = 0 the first line reads index 0; the later lines read -1 to -4, from the
            // last element back to the second.
            for (int i = 0; i < test.Length; i++ )
                System.Console.WriteLine("    " + PyIndex(test, -i));
            
            // Each case prints its label and the (start, end) pair, then every element PySubset
            // returns.
            ExecuteTest("Array Copy", 0, 4, test);
            ExecuteTest("Array subset", 0, 1, test);
            ExecuteTest("Array subset", 1, 3, test);
            ExecuteTest("Array copy negative end", 0, -1, test);
            ExecuteTest("Array Copy (negative start, negative end)", -2, -1, test);
            ExecuteTest("Array Copy (negative start)", -2, 2, test);
            ExecuteTest("1 element copy", 1, 1, test);
        }


        static void ExecuteTest(string name, int start, int end, string[] src)
        {
            System.Console.WriteLine(name + " (" + start + ", " + end + "):");
            foreach (string element in PySubset(src, start, end))
                System.Console.WriteLine("    " + element);
        }
    }
}
