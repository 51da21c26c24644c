namespace BraviDor.Data.BusinessObjects.Dependencies;

/// <summary>Holds the objects that the application registers for everyone, one for each type.</summary>
public class ApplicationContext
{
    private readonly Dictionary<Type, object> _contexts = new();

    public static ApplicationContext Current { get; } = new();

    /// <summary>Gets the registered object of the type, or null when there is none.</summary>
    public T GetContext<T>() => _contexts.TryGetValue(typeof(T), out var context) ? (T)context : default;

    public void RegisterContext<T>(T context) => _contexts[typeof(T)] = context;
}
