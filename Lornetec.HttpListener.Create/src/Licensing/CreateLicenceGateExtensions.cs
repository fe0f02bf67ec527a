using Microsoft.AspNetCore.Builder;

namespace Lornetec.HttpListener.Create.Licensing
{
    /// <summary>Wires the licence gate into the Create mount.</summary>
    public static class CreateLicenceGateExtensions
    {
        /// <summary>
        /// Registers the gate.
        /// </summary>
        public static IApplicationBuilder UseCreateLicenceGate(
            this IApplicationBuilder app)
        {
            // Only middleware added after this call sits behind the gate, so call it before
            // Create's routes are mapped.
            return app.UseMiddleware<CreateLicenceGate>();
        }
    }
}
