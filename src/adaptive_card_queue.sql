-- The queue that Service1 polls; rows whose status is 'F' are pending cards.
CREATE TABLE adaptive_card_queue (
    request_id NVARCHAR(64) NOT NULL,
    from_address NVARCHAR(256),
    subject NVARCHAR(4000),
    additionalDetails NVARCHAR(4000),
    status CHAR(1) NOT NULL
);
