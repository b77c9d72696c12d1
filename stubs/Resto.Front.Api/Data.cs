// Stand-in for iikoFront's plugin API (Resto.Front.Api): the event arguments of a changed entity.
namespace Resto.Front.Api.Data.Common;

/// <summary>
/// An entity that was changed.
/// </summary>
public class EntityChangedEventArgs<T>(T entity)
{
    public T Entity { get; } = entity;
}
