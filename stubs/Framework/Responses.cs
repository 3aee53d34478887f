// Stand-in for the outside framework's status code and response types (GALREVAN.Framework.Models,
// .Common.Responses, .ApiUtils.Responses, .ApiUtils.Utils): one response hierarchy, answers carry a Code.

namespace GALREVAN.Framework.Models
{
    /// <summary>HTTP-like status code; converts to and from int, so it compares with 200 as well as with Code.OK.</summary>
    public readonly struct Code : IEquatable<Code>
    {
        private readonly int _value;
        private Code(int value) => _value = value;

        public static readonly Code OK = new(200);
        public static readonly Code Success = new(200);
        public static readonly Code BadRequest = new(400);
        public static readonly Code Unauthorized = new(401);
        public static readonly Code Forbidden = new(403);
        public static readonly Code NotFound = new(404);
        public static readonly Code InternalServerError = new(500);
        public static readonly Code ServerError = new(500);

        public static explicit operator Code(int value) => new(value);
        public static implicit operator int(Code code) => code._value;
        public static bool operator ==(Code a, Code b) => a._value == b._value;
        public static bool operator !=(Code a, Code b) => a._value != b._value;
        public bool Equals(Code other) => _value == other._value;
        public override bool Equals(object obj) => obj is Code c && Equals(c);
        public override int GetHashCode() => _value;
        public override string ToString() => _value.ToString();
    }
}

namespace GALREVAN.Framework.Models.Paths
{
    /// <summary>Marks the namespace, which the callers import; nothing in it is used.</summary>
    public static class PathsNamespace { }
}

namespace GALREVAN.Framework.Models.Exceptions.Classes
{
    /// <summary>Marks the namespace, which the callers import; nothing in it is used.</summary>
    public static class ExceptionClassesNamespace { }
}

namespace GALREVAN.Framework.Common.Responses
{
    using GALREVAN.Framework.Models;

    public class Response
    {
        public Code Code { get; set; }
        public string Message { get; set; }
        public List<object> ErrorDetail { get; set; }

        public Response(Code code, string message)
        {
            Code = code;
            Message = message;
        }
    }

    public class ResponseError : Response
    {
        public ResponseError(Code code, string message) : base(code, message) { }
    }

    public class ResponseObject<T> : Response
    {
        public T Data { get; set; }

        public ResponseObject(T data) : this(data, "Success", Code.OK) { }
        public ResponseObject(T data, string message) : this(data, message, Code.OK) { }
        public ResponseObject(T data, string message, Code code) : base(code, message) => Data = data;
    }

    public class ResponseList<T> : ResponseObject<List<T>>
    {
        public ResponseList(List<T> data) : base(data) { }
    }
}

namespace GALREVAN.Framework.ApiUtils.Responses
{
    using GALREVAN.Framework.Models;

    // Twins of the Common.Responses generics; the framework creates these, so "is" tests in both namespaces hold.
    public class ResponseObject<T> : Common.Responses.ResponseObject<T>
    {
        public ResponseObject(T data) : base(data) { }
        public ResponseObject(T data, string message) : base(data, message) { }
        public ResponseObject(T data, string message, Code code) : base(data, message, code) { }
    }

    public class ResponseList<T> : Common.Responses.ResponseList<T>
    {
        public ResponseList(List<T> data) : base(data) { }
    }

    /// <summary>Earlier response shape: status code, message and a value.</summary>
    public class OldResponse<T>
    {
        public Code Code { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }

        public OldResponse(Code code, string message, T data)
        {
            Code = code;
            Message = message;
            Data = data;
        }
    }
}

namespace GALREVAN.Framework.ApiUtils.Utils
{
    using GALREVAN.Framework.Common.Responses;
    using GALREVAN.Framework.Models;

    public static class ResponseUtils
    {
        public static ResponseError CreateResponseError(Code code, string message) => new(code, message);
    }
}

namespace GALREVAN.Framework.DB
{
    using GALREVAN.Framework.Common.Responses;
    using GALREVAN.Framework.Models;

    public class ResponseUpdate : Response
    {
        public Guid Id { get; set; }

        public ResponseUpdate(Guid id) : this(Code.OK, "Updated", id) { }
        public ResponseUpdate(Code code, string message, Guid id) : base(code, message) => Id = id;
    }

    public class ResponseDelete : Response
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        public ResponseDelete(Guid id, string name) : base(Code.OK, "Deleted")
        {
            Id = id;
            Name = name;
        }
    }

    public class ResponseDeleteModel
    {
        public Guid Id { get; set; }
        public ResponseDeleteModel(Guid id) => Id = id;
    }

    public class ResponseDeleteMulti : Response
    {
        public List<ResponseDeleteModel> Data { get; set; }
        public ResponseDeleteMulti(List<ResponseDeleteModel> data) : base(Code.OK, "Deleted") => Data = data;
    }
}
