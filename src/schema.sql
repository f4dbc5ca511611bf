create table tbl_branch (branch_id int primary key, last_oid int, last_cid int, updated datetime, updated2 datetime);
