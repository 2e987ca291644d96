using System;
using System.Globalization;
using System.Collections;
using System.Resources;
using System.Threading;

namespace FlashGateway.Delegates
{
	/// <summary>
	/// Reflection binder that picks the first candidate whose parameters the incoming client values
	/// can be converted to, using the looser rules in CanConvertFrom rather than exact type
	/// matching.
	/// </summary>
	public class AMFBinder : System.Reflection.Binder
	{
		public AMFBinder()
		{
		}

		public override System.Reflection.FieldInfo BindToField(System.Reflection.BindingFlags bindingAttr, System.Reflection.FieldInfo[] match, object value, CultureInfo culture)
		{
			if (match == null)
				throw new ArgumentNullException("match");
			
			for(int i=0; i < match.Length; i++)
				if (ChangeType(value, match[i].FieldType, culture)!=null)
				return match[i];
			
			return null;
		}


		private class BinderState 
		{
			public object[] args;
		}

		/// <summary>
		/// The original arguments are copied into the state before args is rewritten for named
		/// parameters, so ReorderArgumentArray can restore the caller's order afterwards.
		/// </summary>
		public override System.Reflection.MethodBase BindToMethod(System.Reflection.BindingFlags bindingAttr, System.Reflection.MethodBase[] match, ref object[] args, System.Reflection.ParameterModifier[] modifiers, CultureInfo culture, string[] names, out object state)
		{
			BinderState bstate=new BinderState();
			object[] newargs=new object[args.Length];
			args.CopyTo(newargs, 0);
			bstate.args=newargs;
			state=bstate;
			
			if(match==null)
				throw new ArgumentNullException();

			for(int i=0; i < match.Length; i++)
			{
				int argsReceived=0;
				System.Reflection.ParameterInfo[] paramArray=match[i].GetParameters();
				// Only candidates with exactly as many parameters as supplied arguments are
				// considered; there are no optional or params parameters.
				if (args.Length != paramArray.Length)
				{
					// this is not a method we can use
					continue;
				}
				for(int j=0; j<args.Length; j++) 
				{
					if (names!=null) 
					{
						// for a named function
						if (names.Length!=args.Length){
							throw new ArgumentException("names and args must have the same number of elements");
						}
						for(int nameIndex=0;nameIndex<names.Length;nameIndex++)
						{
							// The reads come from the saved copy, not args, because args[j] may
							// already have been overwritten on this pass.
							if (String.Compare(paramArray[j].Name, names[nameIndex].ToString())==0)
							{
								args[j]=bstate.args[nameIndex];
							}
						}
					}
					// ChangeType returns a NullType instance for a null argument, so null
					// satisfies any parameter here.
					if (ChangeType(args[j], paramArray[j].ParameterType, culture)!=null) 
					{
						argsReceived++;
					}
					else 
					{
						break;
					}
				}
				if (argsReceived==args.Length) 
				{
					// The first matching candidate wins, so the order of match decides between
					// overloads that both accept the arguments.
					return match[i];
				}

			}
			return null;
		}

		/// <summary>
		/// Returns null when the value cannot be converted, never throwing for that case; callers
		/// test for null to reject a candidate. A null value yields a NullType marker, which is not
		/// itself null.
		/// </summary>
		public override System.Object ChangeType(Object value, Type myChangeType, CultureInfo culture) 
		{
			try {
				if (value == null) {
					return new NullType();
				}
				if (CanConvertFrom(value.GetType(), myChangeType)) {
					// An ASObject is turned into an instance of the target class unless the target
					// can hold a collection, in which case it is passed to Convert.ChangeType
					// unchanged.
					if (value is FlashGateway.IO.ASObject && !myChangeType.IsAssignableFrom(typeof(ICollection))) {
						return convertASObject((FlashGateway.IO.ASObject)value, myChangeType);
					}
					else if (value is System.Collections.ArrayList) {
						return convertListToObjectArray((System.Collections.ArrayList)value);
					}
					else {
						return System.Convert.ChangeType( value, myChangeType);
					}
				}
			}
			catch (Exception e) 
			{
				// Only overflow is reported, for example a double of 300 aimed at a byte
				// parameter; every other conversion failure is swallowed and becomes a null
				// result.
				if (e is System.OverflowException) {
					ResourceManager resManager =
						new ResourceManager("FlashGateway",
						this.GetType().Assembly);

					throw new ApplicationException(
						string.Format(resManager.GetString("DowncastFailed",
						Thread.CurrentThread.CurrentUICulture),e.Message));
				}
			}
			return null;
		}

		private object[] convertListToObjectArray(System.Collections.ArrayList al) {
			object[] retval = null;
			if (al != null) {
				retval = al.ToArray();
			}
			return retval;
		}

		private object convertASObject(FlashGateway.IO.ASObject aso, System.Type myChangeType) {
			object result = null;
			if (aso != null && myChangeType != null) {
				// The target type needs a public parameterless constructor for CreateInstance to
				// build it.
				result = myChangeType.Assembly.CreateInstance(myChangeType.FullName);
				IDictionaryEnumerator de = aso.GetEnumerator();
				while(de.MoveNext()) {
					try {
						// Only public instance fields are filled; when a key has no such field,
						// GetField returns null and the SetValue call throws into the empty catch,
						// so that key is skipped. A value not already of the field's type is
						// converted as a parameter's value is.
						System.Reflection.FieldInfo info = myChangeType.GetField(de.Key.ToString(),System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
						info.SetValue(result, de.Value == null || info.FieldType.IsInstanceOfType(de.Value) ? de.Value : ChangeType(de.Value, info.FieldType, null));
					}
					catch (Exception) {
						// No matching public instance member, so this property could not be mapped.
					}
				}
			}
			return result;
		}

		public override void ReorderArgumentArray(ref object[] args, object state)
		{
			((BinderState)state).args.CopyTo(args, 0);
		}

		/// <summary>
		/// Same first-match rule as BindToMethod, but on declared types instead of values.
		/// </summary>
		public override System.Reflection.MethodBase SelectMethod (System.Reflection.BindingFlags bindingAttr, System.Reflection.MethodBase[] match, Type[] types, System.Reflection.ParameterModifier[] modifiers)
		{
			if (match == null)
				throw new ArgumentNullException("match"); 

			for(int i=0; i < match.Length; i++)
			{
				int argsMatched=0;
				System.Reflection.ParameterInfo[] paramArray=match[i].GetParameters();
				if (types.Length != paramArray.Length) 
				{
					// this is not a method we can use
					continue;
				}
				for(int j=0; j<types.Length; j++) 
				{
					if (CanConvertFrom(types[j], paramArray[j].ParameterType)) 
					{
						argsMatched++;
					}
					else
						break;
				}
				if (argsMatched==types.Length) {
					return match[i];
				}
			}
			return null;
		}

		public override System.Reflection.PropertyInfo SelectProperty (System.Reflection.BindingFlags bindingAttr, System.Reflection.PropertyInfo[] match, Type returnType, Type[] indexes, System.Reflection.ParameterModifier[] modifiers)
		{
			if (match == null)
				throw new ArgumentNullException("match"); 

			for(int i=0; i < match.Length; i++)
			{
				int argsMatched=0;
				System.Reflection.ParameterInfo[] paramArray=match[i].GetIndexParameters();
				if (indexes.Length != paramArray.Length) 
				{
					// this is not a method we can use
					continue;
				}
				for(int j=0; j<indexes.Length; j++) 
				{
					if (CanConvertFrom(indexes[j], paramArray[j].ParameterType)) 
					{
						argsMatched++;
					}
					else
						break;
				}
				if (argsMatched==indexes.Length) {
					if (returnType == null || CanConvertFrom(returnType, match[i].PropertyType))
						return match[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Widening rules for client data: the client sends every number as a double, so a double
		/// may bind to any numeric primitive or to decimal. Any value binds to a type it is assignable to.
		/// </summary>
		private bool CanConvertFrom(Type type1, Type type2) 
		{
			// A null argument, carried as NullType, matches every parameter type.
			if(type1.Equals(typeof(NullType))){
				return true;
			}
			if(type1.Equals(type2) || type2.IsAssignableFrom(type1)) {
				return true;
			}
			if(type1.IsPrimitive && type2.IsPrimitive) 
			{
				TypeCode type1Code = Type.GetTypeCode(type1);
				TypeCode type2Code = Type.GetTypeCode(type2);
				// Same Type
				if (type1Code==type2Code) return true;

				// A double can be converted to any other numeric primitive
				if (type1Code==TypeCode.Double) 
				{
					switch(type2Code) 
					{
						case TypeCode.Byte:
						case TypeCode.SByte:
						case TypeCode.Int16:
						case TypeCode.Int32:
						case TypeCode.Int64:
						case TypeCode.Single:
						case TypeCode.UInt16:
						case TypeCode.UInt32:
						case TypeCode.UInt64:
							return true;
						default:
							return false;
					}
				}
			}
			else if(type1.IsPrimitive && type2.Equals(typeof(Decimal))) {
				TypeCode type1Code = Type.GetTypeCode(type1);
				if (type1Code==TypeCode.Double ) 					
					return true;
			}
			else 
			{ 
				//Check if ASObject is assignable to the other class type
				if (type1.Equals(typeof(FlashGateway.IO.ASObject)) 
					&& !type2.IsAssignableFrom(typeof(Hashtable))
					&& type2.IsClass) {
					return true;
				}
				if (type1.Equals(typeof(ArrayList))
						&& type2.IsArray && type2.Equals(typeof(Object[]))) { 
					return true; 
				}
			}
			return false; 
		}

	}
}
