/*
 * Collects error message strings in the order they are added; ErrorMessages returns the backing
 * list itself, so callers also see messages added after they read it.
 */
using System.Collections.Generic;

namespace SQLite2CELib
{
    public class Errors
    {
        private List<string> _errorMessages;

        public IEnumerable<string> ErrorMessages
        {
            get { return _errorMessages; }
        }

        public Errors()
        {
            _errorMessages = new List<string>();
        }

        public void Add(string errorMessage)
        {
            _errorMessages.Add(errorMessage);
        }

        public void AddRange(IEnumerable<string> errorMessages)
        {
            _errorMessages.AddRange(errorMessages);
        }
    }
}
