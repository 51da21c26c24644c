/*
 * Locks objects with one XML file per object id in a locks folder, each file naming the user,
 * machine and local time of locking. A lock is the caller's own only when both user name and
 * machine name match, so the same user on another machine counts as another holder. RequestLock,
 * TryLockConditions and IsLocked read the same way: a missing or unreadable file counts as no
 * lock. RemoveLock deletes a file whoever holds it, while RemoveLocks keeps other holders' locks
 * unless told to remove all.
 */
using BraviDor.Data.Managers;

namespace BraviDor.Data.FileLocking;

/// <summary>Locks objects of an environment with lock files (locks/{objectId}.xml).</summary>
public class AMFileLocker
{
    private readonly string _locksPath;
    private readonly EnvironmentUser _user;

    public AMFileLocker(string locksPath, EnvironmentUser user)
    {
        _locksPath = locksPath;
        _user = user;
    }

    /// <summary>Locks the object for the current user, unless another user holds its lock.</summary>
    public FileLockMessage RequestLock(Guid lockableObjectId)
    {
        var fileLock = ReadLock(lockableObjectId);
        // Only a lock held by someone else blocks; the reply then carries that holder's name and
        // locking time.
        if (fileLock != null && !IsOwnLock(fileLock))
        {
            return new FileLockMessage { LockGranted = false, LockedBy = fileLock.User, LockedOn = fileLock.Date };
        }

        // Reached with no lock, the caller's own lock or an unreadable file; each is overwritten,
        // so repeating a request refreshes the lock's time.
        fileLock = new FileLock { User = _user.Name, Machine = System.Environment.MachineName, Date = DateTime.Now };
        FileUtilities.WriteXml(GetLockPath(lockableObjectId), fileLock);
        return new FileLockMessage { LockGranted = true, LockedBy = fileLock.User, LockedOn = fileLock.Date };
    }

    /// <summary>Throws when another user holds the lock of the object.</summary>
    public void TryLockConditions(Guid lockableObjectId)
    {
        var fileLock = ReadLock(lockableObjectId);
        if (fileLock != null && !IsOwnLock(fileLock))
        {
            // Thrown as InvalidOperationException, naming the holder and the locking time.
            throw new InvalidOperationException($"The object {lockableObjectId} is locked by {fileLock.User} since {fileLock.Date}.");
        }
    }

    public void RemoveLock(Guid lockableObjectId)
    {
        // Deletes whoever holds the lock; a missing file is no error.
        FileUtilities.DeleteFile(GetLockPath(lockableObjectId));
    }

    /// <summary>Removes the locks of the current user, or every lock when removeAll is set.</summary>
    public void RemoveLocks(bool removeAll)
    {
        // With no locks folder there is nothing to remove and no error.
        if (!Directory.Exists(_locksPath))
        {
            return;
        }

        foreach (var path in Directory.GetFiles(_locksPath, "*.xml"))
        {
            // An unreadable file reads as null, which IsOwnLock rejects, so it stays unless
            // removeAll is set.
            if (removeAll || IsOwnLock(TryReadLock(path)))
            {
                FileUtilities.DeleteFile(path);
            }
        }
    }

    /// <summary>True when another user holds the lock of the object.</summary>
    public bool IsLocked(Guid lockableObjectId)
    {
        var fileLock = ReadLock(lockableObjectId);
        return fileLock != null && !IsOwnLock(fileLock);
    }

    /// <summary>
    /// A null lock is never the caller's own.
    /// </summary>
    private bool IsOwnLock(FileLock fileLock) =>
        fileLock != null && fileLock.User == _user.Name && fileLock.Machine == System.Environment.MachineName;

    private FileLock ReadLock(Guid lockableObjectId) => TryReadLock(GetLockPath(lockableObjectId));

    private static FileLock TryReadLock(string path)
    {
        try
        {
            // XmlSerializer reports a malformed file as InvalidOperationException, so such a lock
            // file is treated like a missing one.
            return System.IO.File.Exists(path) ? FileUtilities.ReadXml<FileLock>(path) : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private string GetLockPath(Guid lockableObjectId) => Path.Combine(_locksPath, $"{lockableObjectId}.xml");
}

/// <summary>Content of a lock file.</summary>
public class FileLock
{
    public string User { get; set; }

    public string Machine { get; set; }

    public DateTime Date { get; set; }
}

public class FileLockMessage
{
    public bool LockGranted { get; set; }

    public string LockedBy { get; set; }

    public DateTime LockedOn { get; set; }
}
