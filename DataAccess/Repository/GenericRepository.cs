using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace DataAccess.Repository
{
    /// <summary>
    /// Table access for DataService. Predicates run in memory (Func), so callers may use any .NET call (DateTime.AddDays);
    /// results are lists, so lazy loading and saving can follow while walking them. A true save argument saves at once.
    /// </summary>
    public class GenericRepository<T> where T : class
    {
        readonly DbContext context;
        readonly DbSet<T> set;

        public GenericRepository(DbContext context)
        {
            this.context = context;
            set = context.Set<T>();
        }

        public IEnumerable<T> Find(Func<T, bool> predicate)
        {
            return set.Where(predicate).ToList();
        }

        /// <summary>
        /// The first match, or null when nothing matches.
        /// </summary>
        public T First(Func<T, bool> predicate)
        {
            return set.AsEnumerable().FirstOrDefault(predicate);
        }

        public T Get(int id)
        {
            return set.Find(id);
        }

        public IEnumerable<T> GetAll()
        {
            return set.ToList();
        }

        public void Add(T entity, bool save = false)
        {
            set.Add(entity);
            Save(save);
        }

        public void AddRange(IEnumerable<T> entities, bool save = false)
        {
            set.AddRange(entities);
            Save(save);
        }

        public void DeleteRange(IEnumerable<T> entities, bool save = false)
        {
            set.RemoveRange(entities);
            Save(save);
        }

        /// <summary>
        /// An entity of another context is deleted by its key.
        /// </summary>
        public void Delete(T entity, bool save = false)
        {
            if (context.Entry(entity).State == EntityState.Detached)
            {
                entity = set.Find(typeof(T).GetProperty("ID").GetValue(entity));
            }
            set.Remove(entity);
            Save(save);
        }

        /// <summary>
        /// A loaded child collection set to null deletes its children (GroupMemberWorker clears members so).
        /// </summary>
        public bool Update(T entity, bool save = false)
        {
            var entry = context.Entry(entity);
            if (entry.State != EntityState.Detached)
            {
                foreach (var p in typeof(T).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    var children = entry.Collection(p.Name);
                    if (children.IsLoaded && children.CurrentValue == null)
                    {
                        context.Set(p.PropertyType.GetGenericArguments()[0]).RemoveRange(children.Query());
                    }
                }
            }
            entry.State = EntityState.Modified;
            Save(save);
            return true;
        }

        void Save(bool save)
        {
            if (save)
            {
                context.SaveChanges();
            }
        }
    }
}
