/*
 * Copies an object into a new TOut by assigning each writable TOut property from the TIn property
 * of the same name. It uses an expression compiled once per TIn/TOut pair and kept in a static
 * field. The copy is shallow: reference-typed property values are shared. A TOut property with no
 * same-named TIn property makes the build throw when the type is first used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;
using Ixvino.IMR.Protocol;

using Microsoft.Data.Sqlite;

using Microsoft.EntityFrameworkCore;

using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixvino.IMR.Core
{
    public static class TransExpV2<TIn, TOut>
    {
        private static readonly Func<TIn, TOut> cache = GetFunc();
        private static Func<TIn, TOut> GetFunc()
        {
            ParameterExpression parameterExpression = Expression.Parameter(typeof(TIn), "p");
            List<MemberBinding> memberBindingList = new List<MemberBinding>();
            foreach (var item in typeof(TOut).GetProperties())
            {
                if (!item.CanWrite)
                    continue;
                MemberExpression property = Expression.Property(parameterExpression, typeof(TIn).GetProperty(item.Name));
                MemberBinding memberBinding = Expression.Bind(item, property);
                memberBindingList.Add(memberBinding);
            }

            MemberInitExpression memberInitExpression = Expression.MemberInit(Expression.New(typeof(TOut)), memberBindingList.ToArray());
            Expression<Func<TIn, TOut>> lambda = Expression.Lambda<Func<TIn, TOut>>(memberInitExpression, new ParameterExpression[] { parameterExpression });

            return lambda.Compile();
        }
        public static TOut Trans(TIn tIn)
        {
            return cache(tIn);
        }

    }

}
