/*
 * Two abstract bases, over PersistableEntityMinimal and PersistableEntity, that implement
 * ILiteDBEntity by overriding _id.
 */
using System;
using TELTATRO.Data.Core;
using LiteDB;

namespace TELTATRO.Data.LiteDB.Entity;

public abstract class LiteDBPersistableEntity : PersistableEntityMinimal, ILiteDBEntity
{
    protected LiteDBPersistableEntity() : base() { }
    /// <summary>
    /// BsonId sits on the override itself, so LiteDB maps it as the document key.
    /// </summary>
    [BsonId]
    public override Guid _id { get; set; }
}

public abstract class LiteDBPersistableEntityWithFriendlyID : PersistableEntity, ILiteDBEntity
{
    protected LiteDBPersistableEntityWithFriendlyID() : base() { }
    [BsonId]
    public override Guid _id { get; set; }
}
