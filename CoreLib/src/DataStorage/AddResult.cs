/*
 * Result of an add: whether a new record was inserted, plus its id.
 */
using LiteDB;

namespace CoreLib.DataStorage;

public record AddResult(bool IsNew, BsonValue Id);
