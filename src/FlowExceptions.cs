/*
 * Defines a serializable exception whose constructors pass the message and inner exception to
 * Exception, plus three methods that return fixed short codes and ignore their argument.
 */
using System;

[Serializable]
public class FlowExceptions : Exception
{
    public FlowExceptions()
    { }

    public FlowExceptions(string message)
        : base(message)
    { }

    public FlowExceptions(string message, Exception inner)
        : base(message, inner)
    { }
    public string FlowExcApple(string message)
    {
        return "Ap01";
    }
    public string FlowExcAzure(string message)
    {
        return "Az01";
    }
    public string FlowExcGoogle(string message)
    {
        return "GO01";
    }

}
