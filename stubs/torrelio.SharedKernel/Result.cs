// Stand-in for the maker's shared kernel (torrelio.SharedKernel.Result), which no registry serves:
// a result that holds either a failure or a success.
namespace torrelio.SharedKernel.Result;

public readonly struct Result<TFailure, TSuccess>
{
    private Result(TFailure failure, TSuccess success, bool isFailure)
    {
        Failure = failure;
        Success = success;
        IsFailure = isFailure;
    }

    public bool IsFailure { get; }
    public TFailure Failure { get; }
    public TSuccess Success { get; }

    public static implicit operator Result<TFailure, TSuccess>(TFailure failure) =>
        new(failure, default!, true);

    public static implicit operator Result<TFailure, TSuccess>(TSuccess success) =>
        new(default!, success, false);
}
