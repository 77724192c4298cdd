 /// <summary>
 /// Holds the module name constant "AA2" for this assembly.
 /// </summary>
 internal struct Defines
	{
	public const string ModuleName = "AA2";
	}
