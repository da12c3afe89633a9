/*
 * Fluent builder that collects alert fields in private state and produces an Alert only when Build
 * is called. Callers start either from defaults or from an existing alert, chain setters that each
 * return the same builder, and finish with Build. Build validates the id and computes Status, so a
 * status held by a source alert is not carried over but derived again.
 */
namespace Pritador.Fusion.Infrastructure.Domain
{
    public class AlertBuilder
    {
        private Guid _id;
        private AlertSeverity _severity;
        private DateTime _dateCreated;
        private DateTime? _dateAcknowledged;
        private string? _title;
        private string? _message;
        private Dictionary<string,string>? _metadata;

        /// <summary>
        /// Defaults give a fresh random id, Information severity, the current UTC time and empty
        /// title and message, so Build succeeds with no further calls.
        /// </summary>
        public AlertBuilder()
        {
            _id = Guid.NewGuid();
            _severity = AlertSeverity.Information;
            _dateCreated = DateTime.UtcNow;
            _message = string.Empty;
            _title = string.Empty;
        }

        /// <summary>
        /// Copies every field but Status; metadata is copied into a new dictionary so later
        /// Metadata calls do not change the source alert's dictionary.
        /// </summary>
        public AlertBuilder(Alert alert)
        {
            _id = alert.Id;
            _severity = alert.Severity;
            _dateCreated = alert.DateCreated;
            _dateAcknowledged = alert.DateAcknowledged;
            _title = alert.Title;
            _message = alert.Message;
            _metadata = alert.Metadata?.ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        /// <summary>
        /// Replaces all metadata with a copy of the given dictionary; passing null clears it.
        /// </summary>
        public AlertBuilder Metadata(IDictionary<string, string> metadata)
        {
            _metadata = metadata?.ToDictionary(kv => kv.Key, kv => kv.Value);
            return this;
        }

        /// <summary>
        /// Adds one entry, rejecting null or whitespace keys and values; Dictionary.Add throws if
        /// the key is already present, so a key cannot be overwritten here.
        /// </summary>
        public AlertBuilder Metadata(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentNullException(nameof(value));
            // Creates the dictionary lazily so an alert with no metadata keeps Metadata null.
            _metadata ??= [];
            _metadata.Add(key, value);
            return this;
        }

        public AlertBuilder Id(Guid value)
        {
            _id = value;
            return this;
        }

        public AlertBuilder Title(string value)
        {
            _title = value;
            return this;
        }

        public AlertBuilder Message(string value)
        {
            _message = value ?? string.Empty;
            return this;
        }

        public AlertBuilder Severity(AlertSeverity value)
        {
            _severity = value;
            return this;
        }

        public AlertBuilder Created(DateTime value)
        {
            _dateCreated = value;
            return this;
        }

        /// <summary>
        /// Stamps acknowledgement with the current UTC time, which makes Build report Acknowledged.
        /// </summary>
        public AlertBuilder Acknowledge()
        {
            _dateAcknowledged = DateTime.UtcNow;
            return this;
        }

        public AlertBuilder Acknowledge(DateTime value)
        {
            _dateAcknowledged = value;
            return this;
        }

        /// <summary>
        /// Clears the acknowledgement time so Build reports Unacknowledged again.
        /// </summary>
        public AlertBuilder Unacknowledged()
        {
            _dateAcknowledged = null;
            return this;
        }

        /// <summary>
        /// Status is derived from acknowledgement: acknowledged alerts are Acknowledged, others Unacknowledged.
        /// </summary>
        public Alert Build()
        {
            // Guards against an id cleared through Id(Guid.Empty) or copied from an alert that
            // never had one.
            if (_id == Guid.Empty)
                throw new ArgumentException("Alert id must not be empty");

            return new Alert
            {
                Id = _id,
                Severity = _severity,
                DateCreated = _dateCreated,
                DateAcknowledged = _dateAcknowledged,
                Title = _title!,
                Message = _message ?? _title!,
                Metadata = _metadata,
                Status = _dateAcknowledged.HasValue ? AlertStatus.Acknowledged : AlertStatus.Unacknowledged
            };
        }
    }
}
