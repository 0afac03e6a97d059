/*
 * Defines scan error events, the actions that can answer them, and a table holding one chosen
 * action for each event.
 */
namespace JalviBex.AntiVirus.Utils
{
	public enum SrcErrorEnum : int
	{
		/// <summary>
		/// With this at -1, the other events count up from 0, so seEvtDecodingError is 4.
		/// </summary>
		seEvtUnknown = -1,
		seEvtScanFailed = 0,
		seEvtTimeout,
		seEvtEngineMailfunction,
		seEvtNoEngines,
		seEvtDecodingError
	};

	public enum SrcErrorActionEnum:int
	{
		seActionPassThrough = 0,
		seActionRepeatScanning,
		seActionQuarantine
	};

	/// <summary>
	/// A default-initialized table sets every action to seActionPassThrough, since that value is 0.
	/// </summary>
	public struct SrcErrorActionTable
	{
		public SrcErrorActionEnum actScanFailed;
		public SrcErrorActionEnum actTimeOut;
		public SrcErrorActionEnum actEngineMailfunction;
		public SrcErrorActionEnum actNoEngines;
		public SrcErrorActionEnum actDecodingError;
		public SrcErrorActionEnum actUnknown;
	}
};
