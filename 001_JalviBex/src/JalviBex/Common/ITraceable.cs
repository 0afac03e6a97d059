/*
 * Contract for objects that can write their state to a Tracer.
 */
namespace JalviBex.Common {

	public interface ITraceable {

		void Dump(Tracer tracer);
	}

}
