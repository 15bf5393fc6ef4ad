/*
 * Holds animation-event templates, each naming functions plus the string parameters they accept,
 * or marking them as object events. It answers whether an AnimationEvent fits any template and
 * which function names and parameters are defined. OnValidate keeps the PlayCharacterSound
 * templates' parameters in step with the sound enum.
 */
using UnityEngine;
using System.Collections.Generic;

public class AnimationEventTemplates : MonoBehaviour
{
	[System.Serializable]public class AnimEventInfo
	{
		public List<string> functionNames;
		[AdvancedInspector.Inspect("IsStringEvent")]
		public List<string> stringParameters;
		public bool objectEvent;

		public bool IsStringEvent(){ return !objectEvent; }
		public bool IsObjectEvent(){ return objectEvent; }

		public bool Match(AnimationEvent evt)
		{
			foreach(string function in functionNames)
			{
				if(evt.functionName == function)
				{
					// A parameter matches when it is listed exactly or when the list holds the
					// wildcard "*"; object-event templates accept any parameter once the function
					// name matches.
					if(stringParameters.Contains(evt.stringParameter) || stringParameters.Contains("*"))
					{
						return true;
					}

					if(IsObjectEvent())
					{
						return true;
					}
				}
			}

			return false;
		}

		public override string ToString ()
		{
			// E.g. functions A and B with three parameters give "[A, B] (3 Params)"; as an object
			// event they give "[A, B] (Object)".
			string result = "[";

			if(functionNames != null)
			{
				for(int i = 0; i < functionNames.Count; i++)
				{
					if(i > 0)
					{
						result += ", ";
					}
					result += functionNames[i];
				}
			}

			result += "] (";

			if(IsObjectEvent())
			{
				result += "Object";
			}
			else if(stringParameters != null)
			{
				result += stringParameters.Count + " Params";
			}

			result += ")";

			return result;
		}
	}
	public List<AnimEventInfo> eventTemplates;

	public bool Contains(AnimationEvent e)
	{
		foreach(AnimEventInfo info in eventTemplates)
		{
			if(info.Match(e))
			{
				return true;
			}
		}

		return false;
	}

	public List<string> GetFunctionNames()
	{
		List<string> result = new List<string>();

		foreach(AnimEventInfo info in eventTemplates)
		{
			// Names are appended per template, so a function listed in two templates appears
			// twice.
			foreach(string function in info.functionNames)
			{
				result.Add(function);
			}
		}

		return result;
	}

	public List<string> GetParamNames(string function)
	{
		List<string> result = new List<string>();

		foreach(AnimEventInfo info in eventTemplates)
		{
			foreach(string defined in info.functionNames)
			{
				if(defined == function)
				{
					// Parameters from every template naming the function are concatenated,
					// duplicates included.
					foreach(string param in info.stringParameters)
					{
						result.Add(param);
					}
				}
			}
		}

		return result;
	}

	public bool IsObjectFunction(string function)
	{
		foreach(AnimEventInfo info in eventTemplates)
		{
			foreach(string defined in info.functionNames)
			{
				if(defined == function)
				{
					if(info.IsObjectEvent())
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	void OnValidate()
	{
		foreach(AnimEventInfo info in eventTemplates)
		{
			foreach(string func in info.functionNames)
			{
				if(func == "PlayCharacterSound")
				{
					// The list is rebuilt from the enum names on each inspector validation, so
					// hand-edited entries are replaced.
					info.stringParameters.Clear();
					var arr = System.Enum.GetValues(typeof(Performer.ECharacterSounds));
					foreach(var item in arr)
					{
						if(item.ToString() != string.Empty)
						{
							info.stringParameters.Add(item.ToString());
						}
					}
				}
			}
		}
	}
}
