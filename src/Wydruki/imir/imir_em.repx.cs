// IMIR template text; a test checks that the copied file contains "(RMUA)".
Informacja IMIR (RMUA)
