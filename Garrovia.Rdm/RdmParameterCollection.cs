/*
 * Keeps an ordered list of RdmParameter objects for one RdmCommand, and lets a parameter sit in
 * only one collection at a time. Each add, insert or replace first checks that the parameter's
 * Collection is null and then points it at this collection. Each removal, replacement and Clear
 * sets it back to null. Name lookups go through getByName, which leaves the matched position in
 * the shared field myLastIndex. IndexOf(string), RemoveAt(string) and the name indexer read that
 * field straight after the lookup, so no other search may run in between. The object-typed members
 * cast to RdmParameter and forward to the typed ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Garrovia.Rdm
{
	public sealed class RdmParameterCollection : DbParameterCollection, IDataParameterCollection
	{
		/// <summary>
		/// Starts empty. The command is only kept here to be returned by Command.
		/// </summary>
		internal RdmParameterCollection(RdmCommand command) : base()
		{
			myCommand = command;
			myParameters = new List<RdmParameter>();
		}

		public override int Count
		{
			get { return myParameters.Count; }
		}

		public override bool IsFixedSize
		{
			get { return false; }
		}

		public override bool IsReadOnly
		{
			get { return false; }
		}

		public override bool IsSynchronized
		{
			get { return false; }
		}

		/// <summary>
		/// Both accessors throw IndexOutOfRangeException for an index below 0 or at or past Count,
		/// before anything is changed.
		/// </summary>
		public new RdmParameter this[int index]
		{
			get { validateIndex(index); return myParameters[index]; }
			set
			{
				validateIndex(index);
				// The new parameter is checked before the old one is released, so a rejected
				// value leaves the list as it was; the parameter already in place may be set again.
				if (value != myParameters[index])
					validateRdmParameter(value);
				myParameters[index].Collection = null;
				myParameters[index] = value;
				value.Collection = this;
			}
		}

		object IList.this[int index]
		{
			get { return this[index]; }
			set
			{
				// The as-cast turns both null and any other type into null, so each of them gets
				// an ArgumentException.
				RdmParameter param = value as RdmParameter;
				if (param == null)
					throw new ArgumentException("The supplied parameter is not an instance" +
						" of RdmParamter", "value");

				this[index] = param;
			}
		}

		/// <summary>
		/// The getter throws IndexOutOfRangeException for a null name or no match; it never returns
		/// null.
		/// </summary>
		public new RdmParameter this[string parameterName]
		{
			get { return findByName(parameterName); }
			set
			{
				// findByName leaves the match position in myLastIndex, which the lines below rely
				// on.
				findByName(parameterName);
				// As in the index setter, the replaced parameter is released after the new one is
				// checked.
				if (value != myParameters[myLastIndex])
					validateRdmParameter(value);
				myParameters[myLastIndex].Collection = null;
				myParameters[myLastIndex] = value;
				value.Collection = this;
			}
		}

		object IDataParameterCollection.this[string parameterName]
		{
			get { return this[parameterName]; }
			set
			{
				RdmParameter param = value as RdmParameter;
				if (param == null)
					throw new ArgumentException("The supplied parameter is not an instance" +
						" of RdmParamter", "value");

				this[parameterName] = param;
			}
		}

		/// <summary>
		/// The inner list is the lock object. IsSynchronized is false, so callers must lock on it
		/// themselves.
		/// </summary>
		public override object SyncRoot
		{
			get { return myParameters; }
		}

		internal RdmCommand Command
		{
			get { return myCommand; }
		}

		/// <summary>
		/// After adding, the parameter is searched for again with IndexOf, so the result is the
		/// first position whose element Equals it.
		/// </summary>
		public override int Add(object value)
		{
			return IndexOf(Add(validateObjectAsRdmParameter(value)));
		}

		/// <summary>
		/// A null value throws ArgumentNullException. A parameter that already has a collection,
		/// including this one, throws ArgumentException, so the same parameter cannot be added
		/// twice.
		/// </summary>
		public new RdmParameter Add(RdmParameter value)
		{
			if (value == null)
				throw new ArgumentNullException("value", "Parameter cannot be null");

			myParameters.Add(validateRdmParameter(value));
			value.Collection = this;
			return value;
		}

		public RdmParameter Add(string parameterName, RdmType type)
		{
			return Add(new RdmParameter(parameterName, type));
		}

		public RdmParameter Add(string parameterName, object value)
		{
			return Add(new RdmParameter(parameterName, value));
		}

		/// <summary>
		/// Each element goes through Add(object). An invalid element throws partway through and
		/// leaves the earlier elements added.
		/// </summary>
		public override void AddRange(Array values)
		{
			foreach (object value in values)
				Add(value);
		}

		public void AddRange(RdmParameter[] array)
		{
			foreach (RdmParameter param in array)
				Add(param);
		}

		/// <summary>
		/// Each parameter is released before the list is emptied, so it can be added to another
		/// collection afterwards.
		/// </summary>
		public override void Clear()
		{
			foreach (RdmParameter param in myParameters)
				param.Collection = null;

			myParameters.Clear();
		}

		public override bool Contains(string parameterName)
		{
			return (getByName(parameterName) != null);
		}

		public override bool Contains(object value)
		{
			// The direct cast throws InvalidCastException for a non-RdmParameter object, while
			// null reaches the typed overload and gives false.
			return Contains((RdmParameter) value);
		}

		public bool Contains(RdmParameter value)
		{
			if (value != null)
			{
				foreach (RdmParameter element in myParameters)
				{
					if (value.Equals(element))
						return true;
				}
			}

			return false;
		}

		public override void CopyTo(Array array, int index)
		{
			((ICollection) myParameters).CopyTo(array, index);
		}

		public void CopyTo(RdmParameter[] array, int index)
		{
			myParameters.CopyTo(array, index);
		}

		public override IEnumerator GetEnumerator()
		{
		    return myParameters.GetEnumerator();
		}

		protected override DbParameter GetParameter(int index)
		{
			return this[index];
		}

		protected override DbParameter GetParameter(string parameterName)
		{
			return this[parameterName];
		}

		/// <summary>
		/// Gives -1 for no match; otherwise it gives the position getByName left in myLastIndex.
		/// </summary>
		public override int IndexOf(string parameterName)
		{
			if (getByName(parameterName) == null) return -1;
			return myLastIndex;
		}

		public override int IndexOf(object value)
		{
			return IndexOf(value as RdmParameter);
		}

		/// <summary>
		/// This also rewrites myLastIndex while it scans, calling each element's Equals with value
		/// as the argument.
		/// </summary>
		public int IndexOf(RdmParameter value)
		{
			myLastIndex = 0;
			foreach (RdmParameter element in myParameters)
			{
				if (element.Equals(value)) return myLastIndex;
				myLastIndex++;
			}
			return -1;
		}

		public override void Insert(int index, object value)
		{
			Insert(index, validateObjectAsRdmParameter(value));
		}

		public void Insert(int index, RdmParameter value)
		{
			if (value == null)
				throw new ArgumentNullException("value", "Parameter cannot be null");

			myParameters.Insert(index, validateRdmParameter(value));
			value.Collection = this;
		}

		/// <summary>
		/// The parameter is released before its slot is removed, so it can join another collection.
		/// </summary>
		private void removeParameter(int index)
		{
			myParameters[index].Collection = null;
			myParameters.RemoveAt(index);
		}

		public override void Remove(object value)
		{
			Remove(value as RdmParameter);
		}

		public void Remove(RdmParameter value)
		{
			int index = IndexOf(value);
			if (index != -1)
				removeParameter(index);
		}

		/// <summary>
		/// The index is checked here, so callers get IndexOutOfRangeException, as the indexers
		/// throw.
		/// </summary>
		public override void RemoveAt(int index)
		{
			validateIndex(index);
			removeParameter(index);
		}

		/// <summary>
		/// A name that matches nothing is ignored without an exception.
		/// </summary>
		public override void RemoveAt(string parameterName)
		{
			if (getByName(parameterName) != null)
				removeParameter(myLastIndex);
		}

		protected override void SetParameter(int index, DbParameter value)
		{
			this[index] = validateObjectAsRdmParameter(value);
		}

		protected override void SetParameter(string parameterName, DbParameter value)
		{
			this[parameterName] = validateObjectAsRdmParameter(value);
		}

		private RdmParameter getByName(string parameterName)
		{
			myLastIndex = 0;
			foreach (RdmParameter element in myParameters)
			{
				if (cultureAwareCompare(parameterName, element.ParameterName) == 0)
					return element;
				myLastIndex++;
			}

			return null;
		}

		private RdmParameter findByName(string parameterName)
		{
			if (parameterName == null)
				throw new IndexOutOfRangeException("Cannot specify a null parameter name");

			RdmParameter param = getByName(parameterName);
			if (param == null)
				throw new IndexOutOfRangeException("A parameter of the specified name" +
					" is not found in the parameter collection");

			return param;
		}

		private void validateIndex(int index)
		{
			if (index < 0 || index >= Count)
				throw new IndexOutOfRangeException("Index out of range");
		}

		/// <summary>
		/// This dereferences value, so callers must reject null first. It returns its argument so
		/// it can be passed straight into the list calls.
		/// </summary>
		private static RdmParameter validateRdmParameter(RdmParameter value)
		{
			if (value.Collection != null)
				throw new ArgumentException("The specified parameter is already the" +
					" member of a parameter collection", "value");
			return value;
		}

		/// <summary>
		/// Null gives ArgumentNullException, and any other type gives InvalidCastException naming
		/// that type.
		/// </summary>
		private static RdmParameter validateObjectAsRdmParameter(object value)
		{
			if (value == null)
				throw new ArgumentNullException("value", "must specify a non-null value");

			RdmParameter param = value as RdmParameter;
			if (param == null)
				throw new InvalidCastException("An RdmParameterCollection" +
					" accepts only RdmParameter objects, not " + value.GetType().Name + " objects");

			return param;
		}

		private static int cultureAwareCompare(string strA, string strB)
		{
			return CultureInfo.CurrentCulture.CompareInfo.Compare(strA, strB, CompareOptions.IgnoreKanaType
				| CompareOptions.IgnoreWidth | CompareOptions.IgnoreCase);
		}

		/// <summary>
		/// Scratch position written by getByName and IndexOf(RdmParameter) and read by their
		/// callers.
		/// </summary>
		private int myLastIndex;
		private List<RdmParameter> myParameters;
		private RdmCommand myCommand;		
	}
}
