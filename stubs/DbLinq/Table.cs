// Stand-in for DbLinq's Table<T> (namespace DbLinq.Data.Linq); see DataContext.cs. A query reads
// the whole table with a real SELECT and hands its LINQ expression to LINQ to Objects over the
// rows read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DbLinq.Data.Linq
{
    public sealed class Table<T> : IQueryable<T>, IQueryProvider where T : class
    {
        private readonly DataContext context;

        internal Table(DataContext context)
        {
            this.context = context;
        }

        public void InsertOnSubmit(T entity)
        {
            context.QueueInsert(entity);
        }

        public Type ElementType
        {
            get { return typeof(T); }
        }

        public Expression Expression
        {
            get { return Expression.Constant(this); }
        }

        public IQueryProvider Provider
        {
            get { return this; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return context.Load<T>().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new Query<TElement>(this, expression);
        }

        public IQueryable CreateQuery(Expression expression)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike DbLinq, which translates the expression into SQL, every query here reads the
        /// whole table with a plain SELECT. LINQ to Objects then filters, sorts and counts the rows
        /// in memory, so a Where on one key still loads every row.
        /// </summary>
        public TResult Execute<TResult>(Expression expression)
        {
            IQueryable<T> rows = context.Load<T>().AsQueryable();
            return rows.Provider.Execute<TResult>(new TableSwap(this, rows).Visit(expression));
        }

        public object Execute(Expression expression)
        {
            IQueryable<T> rows = context.Load<T>().AsQueryable();
            return rows.Provider.Execute(new TableSwap(this, rows).Visit(expression));
        }

        /// <summary>
        /// Puts the rows read in the place of the table in a query's expression.
        /// </summary>
        private sealed class TableSwap : ExpressionVisitor
        {
            private readonly Table<T> table;
            private readonly IQueryable<T> rows;

            public TableSwap(Table<T> table, IQueryable<T> rows)
            {
                this.table = table;
                this.rows = rows;
            }

            protected override Expression VisitConstant(ConstantExpression node)
            {
                return node.Value == table ? Expression.Constant(rows, typeof(IQueryable<T>)) : node;
            }
        }

        private sealed class Query<TElement> : IOrderedQueryable<TElement>
        {
            private readonly Table<T> table;

            public Query(Table<T> table, Expression expression)
            {
                this.table = table;
                Expression = expression;
            }

            public Type ElementType
            {
                get { return typeof(TElement); }
            }

            public Expression Expression { get; private set; }

            public IQueryProvider Provider
            {
                get { return table; }
            }

            public IEnumerator<TElement> GetEnumerator()
            {
                return table.Execute<IEnumerable<TElement>>(Expression).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
