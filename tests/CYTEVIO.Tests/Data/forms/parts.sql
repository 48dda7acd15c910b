SELECT count(*) as partcount from forminvoiceline where invoiceid = {{@.id}}
