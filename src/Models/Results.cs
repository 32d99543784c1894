/*
 * Result objects that every service call returns. Success decides between 200 and 400 in the
 * controller, and Message and Data travel in the body. The subclasses only fix Success, and
 * ErrorDataResult leaves Data at its default, which is null for reference types.
 */
namespace WebApi.Models;

public interface IResult
{
    bool Success { get; }
    string Message { get; }
}

public interface IDataResult<T> : IResult
{
    T Data { get; }
}

public class Result : IResult
{
    public Result(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    public bool Success { get; }
    public string Message { get; }
}

/// <summary>
/// Serialized through its runtime type, so Data shows up as a data field even where the static type
/// is IResult.
/// </summary>
public class DataResult<T> : Result, IDataResult<T>
{
    public DataResult(T data, bool success, string message) : base(success, message)
    {
        Data = data;
    }

    public T Data { get; }
}

public class SuccessResult : Result
{
    public SuccessResult(string message) : base(true, message)
    {
    }
}

public class ErrorResult : Result
{
    public ErrorResult(string message) : base(false, message)
    {
    }
}

public class SuccessDataResult<T> : DataResult<T>
{
    public SuccessDataResult(T data, string message) : base(data, true, message)
    {
    }
}

public class ErrorDataResult<T> : DataResult<T>
{
    public ErrorDataResult(string message) : base(default, false, message)
    {
    }
}
