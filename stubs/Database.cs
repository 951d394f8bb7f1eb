// Stand-in for the CAD host's API, written for this project: command names, points, and a drawing
// whose objects are numbered from 1.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    // Marks a method that the host runs when the user types its name.
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute(string globalName) : Attribute
    {
        public string GlobalName { get; } = globalName;
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public record struct Point3d(double X, double Y, double Z);
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    // An object's number in its drawing; Null, the default, names none.
    public readonly record struct ObjectId(int Number)
    {
        public static readonly ObjectId Null;
    }

    public enum OpenMode { ForRead }

    public class DBObject
    {
        public ObjectId ObjectId { get; internal set; }
    }

    public abstract class Entity : DBObject { }

    public class BlockReference : Entity
    {
        public ObjectId BlockTableRecord { get; set; }
    }

    // A block's definition.
    public class BlockTableRecord : DBObject
    {
        public bool IsFromExternalReference { get; set; }
    }

    public class Database
    {
        readonly List<DBObject> objects = new();

        public TransactionManager TransactionManager => new(this);

        // Adds the object to the drawing under the next number.
        public ObjectId Add(DBObject obj)
        {
            objects.Add(obj);
            return obj.ObjectId = new ObjectId(objects.Count);
        }

        internal DBObject Find(ObjectId id) => id.Number >= 1 && id.Number <= objects.Count ? objects[id.Number - 1] : null;
    }

    public class TransactionManager(Database database)
    {
        public Transaction StartTransaction() => new(database);
    }

    // Objects are read and changed in place, so Commit and Dispose have nothing to do.
    public sealed class Transaction(Database database) : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) =>
            database.Find(id) ?? throw new InvalidOperationException($"The drawing has no object {id.Number}.");

        public void Commit() { }

        public void Dispose() { }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
    }
}
