/*
 * Provides type-generic data access. Queries, counts, deletes and filtered updates take a LINQ
 * expression predicate over the stored type T, so callers filter without any store-specific query
 * syntax. ConnectToDatabase and IsDatabaseInstalled are synchronous checks, and every other member
 * is asynchronous.
 */
using System.Linq.Expressions;

namespace Breathe.Core.Repositories
{
    public interface IGenericRepository
    {
        bool ConnectToDatabase();
        bool IsDatabaseInstalled();
        Task<long> CountAllAsync<T>();
        Task<long> CountAsync<T>(Expression<Func<T, bool>> predicate);
        Task<long> DeleteAsync<T>(Expression<Func<T, bool>> predicate);
        Task<List<T>> GetAllAsync<T>();
        Task<List<T>> GetMultipleItemsAsync<T>(Expression<Func<T, bool>> predicate);
        Task<T?> GetSingleItemAsync<T>(Expression<Func<T, bool>> predicate);
        Task<bool> SaveAsync<T>(T item);
        Task<bool> SaveMultipleAsync<T>(List<T> items);
        /// <summary>
        /// The predicate defaults to null, so callers may pass only the item.
        /// </summary>
        Task<bool> UpdateAsync<T>(T item, Expression<Func<T, bool>>? predicate = null);
        /// <summary>
        /// Unlike UpdateAsync, this returns a long count instead of a bool.
        /// </summary>
        Task<long> UpdateMultipleAsync<T>(List<T> items);
        Task<bool> ClearDatabaseAsync();
    }
}
