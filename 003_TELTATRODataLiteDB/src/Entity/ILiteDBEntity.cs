/*
 * Marks entities stored through LiteDB, requiring a Guid _id as document key.
 */
using System;
using TELTATRO.Data.Core;
using LiteDB;

namespace TELTATRO.Data.LiteDB.Entity;

public interface ILiteDBEntity : IPersistableEntityMinimal
{
  [BsonId]
  public Guid _id { get; set; }
}
