// Stand-in for the outside framework's mapping helper (GALREVAN.Framework.Common.AutoMapperUtils):
// AutoMapper maps built on demand that copy members by name.

using System.Collections.Concurrent;
using System.Reflection;
using AutoMapper;

namespace GALREVAN.Framework.Common
{
    public static class AutoMapperUtils
    {
        private static readonly ConcurrentDictionary<(Type, Type, bool), IMapper> Mappers = new();

        public static TDest AutoMap<TSrc, TDest>(this TSrc source) =>
            source == null ? default : GetMapper(typeof(TSrc), typeof(TDest), false).Map<TSrc, TDest>(source);

        public static List<TDest> AutoMap<TSrc, TDest>(this IEnumerable<TSrc> source) =>
            source?.Select(x => x.AutoMap<TSrc, TDest>()).ToList();

        public static Pagination<TDest> AutoMap<TSrc, TDest>(this Pagination<TSrc> source) =>
            source == null ? null : new Pagination<TDest>
            {
                CurrentPage = source.CurrentPage,
                PageSize = source.PageSize,
                TotalRecords = source.TotalRecords,
                TotalPages = source.TotalPages,
                Content = source.Content.AutoMap<TSrc, TDest>()
            };

        /// <summary>A mapper that copies only the source members that are not null.</summary>
        public static IMapper GetIgnoreNullMapper<TSrc, TDest>() => GetMapper(typeof(TSrc), typeof(TDest), true);

        public static IMapper GetIgnoreNullMapper<TSrc, TDest>(this TSrc source) => GetIgnoreNullMapper<TSrc, TDest>();

        private static IMapper GetMapper(Type src, Type dest, bool ignoreNull) =>
            Mappers.GetOrAdd((src, dest, ignoreNull), _ => new MapperConfiguration(cfg =>
            {
                cfg.ShouldMapField = _ => false;
                AddMap(cfg, src, dest, ignoreNull, new HashSet<(Type, Type)>());
            }).CreateMapper());

        // Maps same-named properties; nested classes (and lists of them) get maps of their own, and
        // properties whose shapes differ (text against object, list against single value) are left alone.
        private static void AddMap(IMapperConfigurationExpression cfg, Type src, Type dest, bool ignoreNull, HashSet<(Type, Type)> done)
        {
            if (!done.Add((src, dest))) return;
            var map = cfg.CreateMap(src, dest);
            foreach (var d in dest.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                var s = src.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.Name == d.Name);
                if (s == null || !s.CanRead || d.PropertyType.IsAssignableFrom(s.PropertyType)) continue;
                var (st, dt) = (ElementType(s.PropertyType), ElementType(d.PropertyType));
                if (IsCollection(s.PropertyType) != IsCollection(d.PropertyType) || IsComplex(st) != IsComplex(dt))
                    map.ForMember(d.Name, o => o.Ignore());
                else if (IsComplex(st))
                    AddMap(cfg, st, dt, ignoreNull, done);
            }
            if (ignoreNull) map.ForAllMembers(o => o.Condition((_, _, member) => member != null));
        }

        private static bool IsCollection(Type t) => t != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(t);

        private static Type ElementType(Type t) => IsCollection(t) && t.IsGenericType ? t.GetGenericArguments()[0] : t;

        private static bool IsComplex(Type t) => t.IsClass && t != typeof(string) && t != typeof(object) && !IsCollection(t);
    }
}
