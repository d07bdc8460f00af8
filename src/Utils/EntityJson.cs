namespace IXVEVO.Hinch.Server.Web.Utils
{
    /// <summary>
    /// The JSON envelope of the console's answers: one to four values, in the order given.
    /// </summary>
    public class EntityJson<T1>
    {
        public EntityJson(T1 item1)
        {
            Item1 = item1;
        }

        public T1 Item1 { get; }
    }

    public class EntityJson<T1, T2> : EntityJson<T1>
    {
        public EntityJson(T1 item1, T2 item2) : base(item1)
        {
            Item2 = item2;
        }

        public T2 Item2 { get; }
    }

    public class EntityJson<T1, T2, T3> : EntityJson<T1, T2>
    {
        public EntityJson(T1 item1, T2 item2, T3 item3) : base(item1, item2)
        {
            Item3 = item3;
        }

        public T3 Item3 { get; }
    }

    public class EntityJson<T1, T2, T3, T4> : EntityJson<T1, T2, T3>
    {
        public EntityJson(T1 item1, T2 item2, T3 item3, T4 item4) : base(item1, item2, item3)
        {
            Item4 = item4;
        }

        public T4 Item4 { get; }
    }
}
