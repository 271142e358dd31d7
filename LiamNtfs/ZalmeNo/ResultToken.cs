/*
 * Holds a function's result message and error id; the function name is set by the constructor.
 */
using System.DirectoryServices;

namespace ZalmeNo
{
    public class ResultToken
    {
        public string resultMessage;
        public int resultErrorId;
        public string resultFunction;

        public ResultToken(string function)
        {
            resultFunction = function;
        }
    }
}
