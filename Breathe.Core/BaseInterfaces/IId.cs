/*
 * Contract for a model keyed by a MongoDB ObjectId.
 */
using MongoDB.Bson;

namespace Breathe.Core.BaseInterfaces;

public interface IId
{
    public ObjectId Id { get; set; }
}
