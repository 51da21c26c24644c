/*
 * Forwards progress reports to an optional wrapped sink, typed either by the concrete ProgressInfo
 * or by IProgressInfo; with no sink, reports are dropped.
 */
namespace BraviDor.Data.Threading;

public interface IProgressInfo
{
    int Percentage { get; }

    string Message { get; }
}

public class ProgressInfo : IProgressInfo
{
    public int Percentage { get; set; }

    public string Message { get; set; }
}

/// <summary>Reports progress to what it wraps, if anything.</summary>
public class AMProgress : IProgress<ProgressInfo>
{
    private readonly IProgress<ProgressInfo> _progress;
    private readonly IProgress<IProgressInfo> _progressInfo;

    public AMProgress()
    {
    }

    public AMProgress(IProgress<ProgressInfo> progress)
    {
        _progress = progress;
    }

    public AMProgress(IProgress<IProgressInfo> progress)
    {
        _progressInfo = progress;
    }

    public void Report(ProgressInfo value)
    {
        _progress?.Report(value);
        // ProgressInfo implements IProgressInfo, so the same value fits either sink; each
        // constructor sets at most one field.
        _progressInfo?.Report(value);
    }
}
