using TELTATRO.Data.Core.DapperContrib;
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;


namespace TELTATRO.Data.Core;

[System.Reflection.Obfuscation(ApplyToMembers = true, Exclude = false, StripAfterObfuscation = true)]
// ReSharper disable once InconsistentNaming
public abstract class PersistableEntity : PersistableEntityMinimal, IPersistableEntity, IPersistableEntityMinimal
{

#region Properties

    [Required]
    [JsonInclude]
    public virtual string FriendlyID
    {
        // Reading FriendlyID always runs FriendlyIDFunc, so the value is never stored and a blank
        // result throws instead of being returned.
        get
        {
            // Check if the Func is null and throw a specific exception if it is
	        var func = this.FriendlyIDFunc ?? throw (new InvalidOperationException("FriendlyIDFunc not implemented."));

	        // Execute the Func to obtain the value
	        var returnValue = func();

	        // Check if the result is null or whitespace and throw a specific exception with details if it is
	        if (string.IsNullOrWhiteSpace(returnValue))
	        {
		        throw new InvalidOperationException(
			        $"FriendlyIDFunc returned null/empty FriendlyID. Func = {GetFuncDescription(func)}"
		        );
	        }

	        // Return the value if it passes the checks
	        return returnValue;
        }
        // Setter is a no-op so serializers and data binding can assign the property without
        // changing the computed value.
        protected set { }
    }
    /// <summary>
    /// Builds a diagnostic label naming the delegate's declaring type, method and target type, so a
    /// blank FriendlyID can be traced to its source.
    /// </summary>
    private string GetFuncDescription(Func<string> func)
    {
        try
        {
            var method     = func.Method;
            var target     = func.Target;
            // A null target means the delegate is bound to a static method.
            var targetType = target?.GetType().Name ?? "static";
            var methodName = method.Name??"";
            var declaringType = method.DeclaringType?.Name ?? "unknown";
            return $"[Delegate: {declaringType}.{methodName}, Target: {targetType}]";
        }
        catch
        {
            // Describing the delegate must never replace the original blank-ID exception, so any
            // reflection failure yields a fixed text.
            return "[Unable to describe FriendlyIDFunc]";
        }
    }

    /// <summary>
    /// Excluded from both Newtonsoft.Json and System.Text.Json so the delegate itself is never
    /// serialized.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [JsonIgnore]
	protected abstract Func<string> FriendlyIDFunc { get; }

#endregion

}
