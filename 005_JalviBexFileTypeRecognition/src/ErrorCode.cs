namespace JalviBex.FileTypeRecognition
{
	public enum ErrorCode
	{
		#region GENERIC ERROR CODES (0<->159)

		/// <summary>
		/// The operation completed successfully
		/// </summary>
		[Desc("The operation completed successfully")]
		Success				= 0,

		/// <summary>
		/// The library has not been initialized
		/// </summary>
		[Desc("The library has not been initialized")]
		NotInitialized		= 1,

		/// <summary>
		/// Could not recognize the content type
		/// </summary>
		[Desc("Could not recognize the content type")]
		MDBUnrecognized		= 2,

		/// <summary>
		/// The passed magic database has invalid format 
		/// </summary>
		[Desc("The passed magic database has invalid format")]
		MDBInvalid			= 3,

		[Desc("The passed magic database has invalid signature")]
		SignInvalid			= 4,

		/// <summary>
		/// A client calls to a recognition funct. while magic database is not loaded
		/// </summary>
		[Desc("A client calls to a recognition funct. while magic database is not loaded")]
		NoMDB				= 5,

		/// <summary>
		/// The passed file couldn't be open
		/// </summary>
		[Desc("The passed file couldn't be open")]
		FileOpen			= 6,

		/// <summary>
		/// The passed file couldn't be read
		/// </summary>
		[Desc("The passed file couldn't be read")]
		FileRead			= 7,

		/// <summary>
		/// The file with passed file name is not exist
		/// </summary>
		[Desc("The file with passed file name is not exist")]
		FileNotExist		= 8,

		/// <summary>
		/// The passed file name is invalid or zero
		/// </summary>
		[Desc("The passed file name is invalid or zero")]
		FileNoName			= 9,

		/// <summary>
		/// The passed file has zero size
		/// </summary>
		[Desc("The passed file has zero size")]
		FileEmpty			= 10,

		/// <summary>
		/// The passed file is locked and couldn't be processed
		/// </summary>
		[Desc("The passed file is locked and couldn't be processed")]
		FileLocked			= 11,

		/// <summary>
		/// The passed file handle is invalid
		/// </summary>
		[Desc("The passed file handle is invalid")]
		InvalidFileHandle	= 12,

		/// <summary>
		/// getsize() failed
		/// </summary>
		[Desc("getsize() failed")]
		FileGetSize			= 13,

		/// <summary>
		/// getpos() failed
		/// </summary>
		[Desc("getpos() failed")]
		FileGetPos			= 14,

		/// <summary>
		/// setpos() failed
		/// </summary>
		[Desc("setpos() failed")]
		FileSetPos			= 15,

		/// <summary>
		/// The passed buffer is invalid (null) or has zero/negative size
		/// </summary>
		[Desc("The passed buffer is invalid (null) or has zero/negative size")]
		NullBuffer			= 16,

		/// <summary>
		/// Couldn't allocate memory
		/// </summary>
		[Desc("Couldn't allocate memory")]
		NoMemory			= 17,

		/// <summary>
		/// A memory error occurred in processing operation
		/// </summary>
		[Desc("A memory error occurred in processing operation")]
		Memory				= 18,

		/// <summary>
		/// The lock handle couldn't be created
		/// </summary>
		[Desc("The lock handle couldn't be created")]
		LockCreate			= 19,

		/// <summary>
		/// The passed data structure has format incompatible with current version of the FTR-library
		/// </summary>
		[Desc("The passed data structure has format incompatible with current version of the FTR-library")]
		ArgInvalid			= 20,
		
		/// <summary>
		/// The address of a mandatory function is invalid or unknown
		/// </summary>
		[Desc("The address of a mandatory function is invalid or unknown")]
		MandatoryFunc		= 21,
		
		/// <summary>
		/// Some passed optional functions won't be used
		/// </summary>
		[Desc("Some passed optional functions won't be used")]
		OptionalFunc		= 22,
		
		/// <summary>
		/// An internal (fatal) error occurred in the user-defined function
		/// </summary>
		[Desc("An internal (fatal) error occurred in the user-defined function")]
		Callback			= 23,

		/// <summary>
		/// An internal (fatal) error occurred in the library
		/// </summary>
		[Desc("An internal (fatal) error occurred in the library")]
		Internal			= 24,

		#endregion	//GENERIC ERROR CODES


		#region .NET SPECIFIC ERROR CODES

		/// <summary>
		/// Only one instance of Library object is allowed
		/// </summary>
		[Desc("Only one instance of Library object is allowed")]
		MultipleInstance = 256

		#endregion
	}
}
