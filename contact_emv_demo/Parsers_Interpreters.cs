/*
 * Generic contracts: a parser turns one input object into a list of items, and an interpreter
 * folds such a list into one result.
 */
using System.Collections.Generic;

namespace contact_emv_demo
{
    interface IParser<T, U> where T : class
                            where U : class
    {
        List<T> parse(U dataToParse);
    }

    interface IInterpreter<T, V> where T : class
                                 where V : class
    {
        V interpret(List<T> dataToInterpret);
    }
}
