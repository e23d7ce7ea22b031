/*
 * Marks a class as a callable server endpoint model; Model<T> is the implementation.
 */
namespace ZalreLia.Models;

public interface IModel<T>
{
}
