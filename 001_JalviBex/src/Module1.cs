using std;

// Global helpers of the native std:: parts.
internal static class Module1
{
    // move: the second object is moved into the first
    internal static unsafe void sx(MoveHelper* first, MoveHelper* second)
    {
        *first = *second;
    }

    // swap of the two objects
    internal static unsafe void sy(SwapHelper* first, SwapHelper* second)
    {
        SwapHelper temp = *first;
        *first = *second;
        *second = temp;
    }
}
