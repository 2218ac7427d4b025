namespace PriveLio.Application;

/// <summary>Restarts the store server.</summary>
public interface IStoreRestarter
{
    /// <summary>Why a restart cannot be made.</summary>
    string CannotRestartReason { get; }

    void Restart();
}
