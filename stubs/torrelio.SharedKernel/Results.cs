// Stand-in for the maker's shared kernel (torrelioSmart.DesignPatterns.Results), which no registry
// serves: runs an action and gives what it threw as a failed result.
using torrelio.SharedKernel.Result;

namespace torrelioSmart.DesignPatterns.Results;

public readonly struct Unit
{
    public static readonly Unit Value = new();
}

public static class Result
{
    public static Result<Exception, Unit> Run(Action action)
    {
        try
        {
            action();
            return Unit.Value;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }
}
