using System;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Http.Requests
{
    /// <summary>
    /// Запрос на Bump одного курса.
    /// </summary>
    public class BumpCourseRequest
    {
        public Guid   OrderId      { get; set; }
        /// <summary>
        /// Identifies the course within the order given by OrderId.
        /// </summary>
        public int    CourseNumber { get; set; }
        /// <summary>
        /// The screen the bump came from.
        /// </summary>
        public string ScreenCode   { get; set; }
    }
}
